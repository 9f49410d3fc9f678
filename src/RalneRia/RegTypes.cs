namespace RalneRia
{
    public enum ValType
    {
        INT,
        FLOAT,
        BIN,
        ENUM,
        STRING,
        IP
    }

    public enum AccessType
    {
        R,
        RW,
        RWF
    }
}
