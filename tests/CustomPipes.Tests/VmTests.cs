/*
 * Tests the stack machine by assembling bytecode with small helpers, loading it with an optional
 * constant table, setting input variables, running it and reading variables back. Inputs and
 * outputs share the same variable slots, and slots never written read as 0.
 */
using System.Collections.Generic;
using System.Linq;
using CustomPipes.Protection;
using Xunit;

namespace CustomPipes.Tests;

public class VmTests
{
	/// <summary>One instruction: the opcode, then its operand as 3 little-endian bytes.</summary>
	private static IEnumerable<byte> op(Opcode opcode, int? operand = null) =>
		operand is int value ? new[] { (byte)opcode, (byte)value, (byte)(value >> 8), (byte)(value >> 16) } : new[] { (byte)opcode };

	/// <summary>
	/// Inputs are set after LoadCode and before Run. A missing constant table is passed on as null.
	/// </summary>
	private static VM run(IEnumerable<byte> code, int[]? constants = null, params (int Index, int Value)[] inputs)
	{
		var vm = new VM();
		vm.LoadCode(code.ToArray(), constants!);
		foreach (var input in inputs)
			vm.SetInput(input.Index, input.Value);
		vm.Run();
		return vm;
	}

	/// <summary>
	/// a is pushed before b, so SUB on 6 and 4 gives 2. STORE then pops the result into the
	/// variable.
	/// </summary>
	private static IEnumerable<byte> binary(int a, Opcode opcode, int b, int store) =>
		op(Opcode.PUSH, a).Concat(op(Opcode.PUSH, b)).Concat(op(opcode)).Concat(op(Opcode.STORE, store));

	[Theory]
	[InlineData(2, 3)]
	[InlineData(1, 3)]
	public void PipeCalculator_MultipliesByTier_AndStoresTheProductWhenTierTimesQuantityIsThree(int quantity, int expectedQuantity)
	{
		// With 3 as the last argument, 10 and 4 come back as 30 and 12, and a quantity of either 1
		// or 2 gives 3.
		Assert.Equal(new[] { 30, 12, expectedQuantity }, PipeCalculator.CalculatePipeProperties(10, 4, quantity, 3));
	}

	[Fact]
	public void Opcodes_DoWhatTheInstructionSetSays()
	{
		// Traced: 6−4=2, 6×4=24, 6&3=2, 6|3=7, 6^3=5, and DUP ADD gives 12. POP drops the 2, so 1
		// is stored. LDC 1 reads 77. JMP 8 skips the 8 bytes of PUSH 99 and STORE 10, so slot 10
		// keeps its input −1. HALT stops before slot 11 is written.
		var code = binary(6, Opcode.SUB, 4, 0)
			.Concat(binary(6, Opcode.MUL, 4, 1))
			.Concat(binary(6, Opcode.AND, 3, 2))
			.Concat(binary(6, Opcode.OR, 3, 3))
			.Concat(binary(6, Opcode.XOR, 3, 4))
			.Concat(op(Opcode.PUSH, 6)).Concat(op(Opcode.NOT)).Concat(op(Opcode.STORE, 5))
			.Concat(op(Opcode.PUSH, 6)).Concat(op(Opcode.DUP)).Concat(op(Opcode.ADD)).Concat(op(Opcode.STORE, 6))
			.Concat(op(Opcode.PUSH, 1)).Concat(op(Opcode.PUSH, 2)).Concat(op(Opcode.POP)).Concat(op(Opcode.STORE, 7))
			.Concat(op(Opcode.LDC, 1)).Concat(op(Opcode.STORE, 8))
			.Concat(op(Opcode.LOAD, 20)).Concat(op(Opcode.STORE, 9))
			.Concat(op(Opcode.JMP, 8)).Concat(op(Opcode.PUSH, 99)).Concat(op(Opcode.STORE, 10))
			.Concat(op(Opcode.NOP)).Concat(op(Opcode.HALT)).Concat(op(Opcode.PUSH, 5)).Concat(op(Opcode.STORE, 11));

		VM vm = run(code, new[] { 0, 77 }, (20, 55), (10, -1));

		Assert.Equal(new[] { 2, 24, 2, 7, 5, ~6, 12, 1, 77, 55, -1, 0 }, Enumerable.Range(0, 12).Select(vm.GetOutput));
	}

	[Fact]
	public void Call_ReturnsAfterItsOperand()
	{
		// The subroutine sits at 0x51, so the CALL's operand byte reads as HALT if RET lands on it.
		var code = op(Opcode.CALL, 0x51).Concat(op(Opcode.PUSH, 7)).Concat(op(Opcode.STORE, 0)).Concat(op(Opcode.HALT));
		// NOP padding puts the subroutine at byte 0x51, so CALL takes an absolute address. Output
		// 0 being 7 shows that RET resumes after the three operand bytes.
		code = code.Concat(Enumerable.Repeat((byte)Opcode.NOP, 0x51 - code.Count()))
			.Concat(op(Opcode.PUSH, 42)).Concat(op(Opcode.STORE, 1)).Concat(op(Opcode.RET));

		VM vm = run(code);

		Assert.Equal((7, 42), (vm.GetOutput(0), vm.GetOutput(1)));
	}

	[Fact]
	public void ConditionalJumps_FollowTheLastCompare()
	{
		// Equal: JZ skips its 8 bytes, JNZ doesn't. Unequal: the other way round.
		var code = op(Opcode.PUSH, 5).Concat(op(Opcode.PUSH, 5)).Concat(op(Opcode.CMP))
			.Concat(op(Opcode.JZ, 8)).Concat(op(Opcode.PUSH, 1)).Concat(op(Opcode.STORE, 0))
			.Concat(op(Opcode.JNZ, 8)).Concat(op(Opcode.PUSH, 2)).Concat(op(Opcode.STORE, 1))
			.Concat(op(Opcode.PUSH, 1)).Concat(op(Opcode.PUSH, 2)).Concat(op(Opcode.CMP))
			.Concat(op(Opcode.JNZ, 8)).Concat(op(Opcode.PUSH, 3)).Concat(op(Opcode.STORE, 2))
			.Concat(op(Opcode.JZ, 8)).Concat(op(Opcode.PUSH, 4)).Concat(op(Opcode.STORE, 3));

		VM vm = run(code);

		// When equal, slot 0 stays 0 and slot 1 gets 2. When unequal, slot 2 stays 0 and slot 3
		// gets 4.
		Assert.Equal(new[] { 0, 2, 0, 4 }, Enumerable.Range(0, 4).Select(vm.GetOutput));
	}

	[Fact]
	public void NegativeJumpOffset_LoopsBack()
	{
		// var0 += 1 until it is 3; the JNZ at 19 jumps -23 back to 0.
		var code = op(Opcode.LOAD, 0).Concat(op(Opcode.PUSH, 1)).Concat(op(Opcode.ADD)).Concat(op(Opcode.DUP))
			.Concat(op(Opcode.STORE, 0)).Concat(op(Opcode.PUSH, 3)).Concat(op(Opcode.CMP))
			.Concat(op(Opcode.JNZ, -23)).Concat(op(Opcode.HALT));

		// Jump offsets count from the byte after the operand: the JNZ ends at 23, and 23 − 23
		// lands on byte 0.
		Assert.Equal(3, run(code).GetOutput(0));
	}

	[Fact]
	public void DivisionByZero_LeavesTheDividend()
	{
		var code = binary(7, Opcode.DIV, 0, 0).Concat(binary(7, Opcode.MOD, 0, 1))
			.Concat(binary(7, Opcode.DIV, 2, 2)).Concat(binary(7, Opcode.MOD, 2, 3));

		VM vm = run(code);

		// Dividing by 0 keeps 7 for both DIV and MOD. Dividing by 2 truncates to 3 with remainder
		// 1.
		Assert.Equal(new[] { 7, 7, 3, 1 }, Enumerable.Range(0, 4).Select(vm.GetOutput));
	}

	[Fact]
	public void Print_LogsTheVariablesValue()
	{
		var code = op(Opcode.PRINT, 5).Concat(op(Opcode.PRINT, 40)).Concat(op(Opcode.HALT));

		string log = LoadedGame.Capture(() => run(code, null, (5, 1234)));

		Assert.Contains("1234", log);
	}
}
