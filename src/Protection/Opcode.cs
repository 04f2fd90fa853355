namespace CustomPipes.Protection
{
    // ==================== 指令集定义 ====================
    // 8位机指令集
    public enum Opcode : byte
    {
        /// <summary>
        /// Opcodes are grouped by high nibble: 0x0_ for stack and memory, 0x1_ for arithmetic, 0x3_
        /// for logic, 0x4_ for control flow, and 0x5_/0x6_ for I/O and constants.
        /// </summary>
        NOP = 0x00,    // 空操作
        PUSH = 0x01,   // 压栈  PUSH [imm8]
        POP = 0x02,    // 弹出  POP [imm8]
        LOAD = 0x03,   // 加载  LOAD [addr]
        STORE = 0x04,  // 存储  STORE [addr]
        DUP = 0x05,    // 复制栈顶

        ADD = 0x10,    // 加法
        SUB = 0x11,    // 减法
        MUL = 0x12,    // 乘法
        DIV = 0x13,    // 除法
        MOD = 0x14,    // 取模

        CMP = 0x20,    // 比较 (设置标志位)

        AND = 0x30,    // 与
        OR = 0x31,     // 或
        XOR = 0x32,    // 异或
        NOT = 0x33,    // 非

        /// <summary>
        /// Jump targets are a single byte, so addresses are limited to 0–255.
        /// </summary>
        JMP = 0x40,    // 跳转 JMP [addr8]
        JZ = 0x41,     // 零标志跳转 JZ [addr8]
        JNZ = 0x42,    // 非零标志跳转 JNZ [addr8]
        CALL = 0x43,   // 调用子程序 CALL [addr8]
        RET = 0x44,    // 返回

        PRINT = 0x50,  // 输出寄存器[imm8]
        HALT = 0x51,   // 停机
        LDC = 0x60,    // 加载常量 LDC [reg], [imm8]
    }
}
