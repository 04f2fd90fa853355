/*
 * Runs a byte array as a stack machine. It has 1024 int stack slots and 32 int variables, and the
 * variables serve as both inputs and outputs. The call order is `LoadCode`, then `SetInput`, then
 * `Run`, then `GetOutput`. `LoadCode` calls `Reset`, which zeroes the variables, so any input set
 * before it is lost. `Run` fetches one opcode byte at a time until HALT or the end of the code.
 * Every operand is three bytes, little-endian and signed. Out-of-range indexes are ignored, a full
 * stack drops pushes, and an empty stack pops 0.
 */
using System;
using Mafi;
using Mafi.Core.Mods;

namespace CustomPipes.Protection;

/// <summary>
/// Lightweight stack-based virtual machine.
/// Executes compiled bytecode at runtime.
/// </summary>
public class VM
{
	private const int STACK_SIZE = 1024;
	private const int VARIABLE_COUNT = 32;
	
	private int[] _stack;
	private int[] _variables;
	private byte[] _code;
	private int[] _constants;
	private int _sp;
	private int _ip;
	private bool _zeroFlag;
	private bool _running;

	public VM()
	{
		_stack = new int[STACK_SIZE];
		_variables = new int[VARIABLE_COUNT];
		_constants = new int[0];
	}

	/// <summary>
	/// Load bytecode and constants into the VM
	/// </summary>
	public void LoadCode(byte[] code, int[] constants = null)
	{
		// The code array is cloned, so changing the caller's array later does not affect a loaded
		// program.
		_code = (byte[])code.Clone();
		_constants = constants ?? new int[0];
		Reset();
	}

	/// <summary>
	/// Reset VM state
	/// </summary>
	public void Reset()
	{
		Array.Clear(_stack, 0, _stack.Length);
		Array.Clear(_variables, 0, _variables.Length);
		_sp = 0;
		_ip = 0;
		_zeroFlag = false;
		_running = false;
	}

	/// <summary>
	/// Set an input variable before execution
	/// </summary>
	public void SetInput(int index, int value)
	{
		if (index >= 0 && index < VARIABLE_COUNT)
		{
			_variables[index] = value;
		}
	}

	/// <summary>
	/// Get an output variable after execution
	/// </summary>
	public int GetOutput(int index)
	{
		if (index < 0 || index >= VARIABLE_COUNT)
			return 0;
		return _variables[index];
	}

	/// <summary>
	/// Execute the loaded bytecode
	/// </summary>
	public void Run()
	{
		_running = true;
		while (_running && _ip < _code.Length)
		{
			ExecuteNextInstruction();
		}
	}

	private void ExecuteNextInstruction()
	{
		if (_ip >= _code.Length)
		{
			_running = false;
			return;
		}

		// There is no default case, so a byte that matches none of the cases below acts like NOP.
		Opcode opcode = (Opcode)_code[_ip++];

		switch (opcode)
		{
			case Opcode.NOP:
				break;

			case Opcode.PUSH:
				Push(ReadInt24());
				break;

			case Opcode.POP:
				Pop();
				break;

			case Opcode.DUP:
				if (_sp > 0)
				{
					Push(_stack[_sp - 1]);
				}
				break;

			case Opcode.LOAD:
				int loadIndex = ReadInt24();
				if (loadIndex >= 0 && loadIndex < VARIABLE_COUNT)
				{
					Push(_variables[loadIndex]);
				}
				break;

			case Opcode.STORE:
				int storeIndex = ReadInt24();
				if (storeIndex >= 0 && storeIndex < VARIABLE_COUNT)
				{
					_variables[storeIndex] = Pop();
				}
				break;

			case Opcode.ADD:
				int addB = Pop();
				int addA = Pop();
				Push(addA + addB);
				break;

			case Opcode.SUB:
				int subB = Pop();
				int subA = Pop();
				Push(subA - subB);
				break;

			case Opcode.MUL:
				int mulB = Pop();
				int mulA = Pop();
				Push(mulA * mulB);
				break;

			case Opcode.DIV:
				int divB = Pop();
				// With a zero divisor, only the divisor is popped and nothing is pushed, so the
				// dividend stays on the stack.
				if (divB != 0)
					Push(Pop() / divB);
				break;

			case Opcode.MOD:
				int modB = Pop();
				if (modB != 0)
					Push(Pop() % modB);
				break;

			case Opcode.CMP:
				int cmpB = Pop();
				int cmpA = Pop();
				_zeroFlag = (cmpA == cmpB);
				break;

			case Opcode.AND:
				int andB = Pop();
				int andA = Pop();
				Push(andA & andB);
				break;

			case Opcode.OR:
				int orB = Pop();
				int orA = Pop();
				Push(orA | orB);
				break;

			case Opcode.XOR:
				int xorB = Pop();
				int xorA = Pop();
				Push(xorA ^ xorB);
				break;

			case Opcode.NOT:
				Push(~Pop());
				break;

			case Opcode.JMP:
				int jmpOffset = ReadInt24();
				// Jump offsets are relative to `_ip` after the operand has been read, and a
				// negative offset jumps backward.
				_ip += jmpOffset;
				break;

			case Opcode.JZ:
				int jzOffset = ReadInt24();
				// `_zeroFlag` is set only by CMP and cleared by `Reset`.
				if (_zeroFlag)
				{
					_ip += jzOffset;
				}
				break;

			case Opcode.JNZ:
				int jnzOffset = ReadInt24();
				if (!_zeroFlag)
				{
					_ip += jnzOffset;
				}
				break;

			case Opcode.CALL:
				int callTarget = ReadInt24();
				// The return address goes onto the same stack as data, and RET pops whatever value
				// is on top.
				Push(_ip);
				_ip = callTarget;
				break;

			case Opcode.RET:
				if (_sp > 0)
				{
					_ip = Pop();
				}
				break;

			case Opcode.PRINT:
				int printIndex = ReadInt24();
				if (printIndex >= 0 && printIndex < VARIABLE_COUNT)
				{
					Log.Info($"[CustomPipes] VM PRINT [{printIndex}]: {_variables[printIndex]}");
				}
				break;

			case Opcode.HALT:
				_running = false;
				break;

			case Opcode.LDC:
				int ldcOffset = ReadInt24();
				if (ldcOffset >= 0 && ldcOffset < _constants.Length)
				{
					Push(_constants[ldcOffset]);
				}
				break;
		}
	}

	private void Push(int value)
	{
		if (_sp < STACK_SIZE)
		{
			_stack[_sp++] = value;
		}
	}

	private int Pop()
	{
		return _sp > 0 ? _stack[--_sp] : 0;
	}

	private int ReadInt24()
	{
		// When fewer than three bytes remain, this returns 0 without advancing `_ip`.
		if (_ip + 2 >= _code.Length)
			return 0;
		
		int value = _code[_ip] | 
		            (_code[_ip + 1] << 8) | 
		            (_code[_ip + 2] << 16);
		
		// Sign extend from 24-bit
		if ((value & 0x800000) != 0)
			value |= unchecked((int)0xFF000000);
		
		_ip += 3;
		return value;
	}
}
