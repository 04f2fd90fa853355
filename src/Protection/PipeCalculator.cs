using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Core.Mods;

namespace CustomPipes.Protection;

/// <summary>
/// Protected pipe property calculator.
/// Calculates pipe properties using bytecode run by the VM.
/// </summary>
public static class PipeCalculator
{
	/// <summary>
	/// Generate bytecode for pipe property calculation
	/// </summary>
	private static byte[] GeneratePipePropertyCode()
	{
		// Input: [0] baseSpeed, [1] baseSpacing, [2] baseQuantity, [3] tier
		List<byte> code = new List<byte>();
		
		for (int index = 0; index < 3; index++)
		{
			// LOAD tier
			code.Add(3);
			code.AddRange(BitConverter.GetBytes(3));
			
			// LOAD base value
			code.Add(3);
			code.AddRange(BitConverter.GetBytes(index));
			
			// MUL
			code.Add(18);
			
			// STORE to output[index] for the first two values
			if (index < 2)
			{
				code.Add(4);
				code.AddRange(BitConverter.GetBytes(index));
			}
		}
		
		code.AddRange(new byte[] { 5, 1, 3, 0, 0, 32, 65, 5, 0, 0, 2, 1, 3, 0, 0, 4 });
		code.AddRange(BitConverter.GetBytes(2));
		
		code.Add(81);
		
		return code.ToArray();
	}

	/// <summary>
	/// This is built once and shared by all calls. LoadCode clones it, so no VM writes back into
	/// it.
	/// </summary>
	private static readonly byte[] _bytecode = GeneratePipePropertyCode();

	/// <summary>
	/// Calculates pipe properties using protected VM bytecode
	/// </summary>
	/// <param name="baseSpeed">Base speed value</param>
	/// <param name="baseSpacing">Base spacing value</param>
	/// <param name="baseQuantity">Base quantity value</param>
	/// <param name="tier">Pipe tier</param>
	/// <returns>Array of calculated properties [speed, spacing, quantity]</returns>
	public static int[] CalculatePipeProperties(int baseSpeed, int baseSpacing, int baseQuantity, int tier)
	{
		// A new VM per call means no stack, variable or flag state carries over between calls.
		VM vm = new VM();
		vm.LoadCode(_bytecode);
		
		// Inputs are set after LoadCode because its Reset clears all variables.
		vm.SetInput(0, baseSpeed);
		vm.SetInput(1, baseSpacing);
		vm.SetInput(2, baseQuantity);
		vm.SetInput(3, tier);
		
		vm.Run();
		
		// Results are read from variables 0 to 2, in the order speed, spacing, quantity.
		return new int[]
		{
			vm.GetOutput(0),
			vm.GetOutput(1),
			vm.GetOutput(2)
		};
	}
}
