/*
 * Wraps a fixed 9-byte TMCL frame. The base class owns the raw bytes, a big-endian 32-bit value at
 * offsets 4–7 and a checksum in the last byte. TMCLCommand places module and command at offsets 0
 * and 1, and TMCLReply places them at 1 and 3. Reading Packed rewrites the checksum first, so a
 * frame to send is completed on read, and HasValidChecksum checks received frames against the same
 * sum.
 */
using System;
using System.Linq;

namespace Olfactometer.Networking;

public abstract class TMCLStructure
{
    protected readonly byte[] RawData;
    protected static readonly byte MainboardModuleAddr = 1;
    public static readonly byte EncoderModuleAddr = 3;

    protected TMCLStructure()
    {
        RawData = new byte[9];
    }

    public byte[] Packed
    {
        get
        {
            // The checksum is recomputed on every read, so field changes made after an earlier
            // read are still covered.
            RawData[8] = ComputeChecksum();
            return RawData;
        }
        init
        {
            if (value.Length != 9)
                throw new ArgumentException("array with invalid length provided.");

            // Runs after the constructor, so the given array replaces the one whose module byte
            // the constructor set. The array is kept by reference.
            RawData = value;
        }
    }

    public byte Module
    {
        get => RawData[ModuleIndex];
        init => RawData[ModuleIndex] = value;
    }

    public TMCLCommandId Command
    {
        get => (TMCLCommandId)RawData[CommandIndex];
        init => RawData[CommandIndex] = (byte)value;
    }

    protected int CommandIndex { get; init; }

    protected int ModuleIndex { get; init; }

    public int Value
    {
        // via BitConverter, network byte order
        get => BitConverter.ToInt32(RawData.Skip(4).Take(4).Reverse().ToArray(), 0);
        // On a little-endian host, 1 is stored as 00 00 00 01 at offsets 4–7.
        set => BitConverter.GetBytes(value).Reverse().ToArray().CopyTo(RawData, 4);
    }

    public bool HasValidChecksum()
    {
        return RawData[8] == ComputeChecksum();
    }

    private byte ComputeChecksum()
    {
        byte sum = 0;
        // Sums offsets 0–7 into a byte, wrapping modulo 256: bytes summing to 300 give 44.
        for (var i = 0; i < RawData.Length - 1; i++)
            sum += RawData[i];

        return sum;
    }

    public override string ToString()
    {
        var cmdName = Enum.GetName(typeof(TMCLCommandId), RawData[CommandIndex]) ?? "UNKNOWN";
        return
            $"{GetType().Name}=[0x{RawData[0]:X2}:0x{RawData[1]:X2}:0x{RawData[2]:X2}:0x{RawData[3]:X2}:0x{Value:X8}/{Value}-{cmdName}]";
    }
}

/// <summary>
/// Remote command message
/// </summary>
public class TMCLCommand : TMCLStructure
{
    public TMCLCommand()
    {
        // ModuleIndex is still 0 at this point, which is also the value assigned next.
        Module = MainboardModuleAddr;
        ModuleIndex = 0;
        CommandIndex = 1;
    }

    public byte Type
    {
        get => RawData[2];
        set => RawData[2] = value;
    }

    public byte MotorOrBank
    {
        get => RawData[3];
        init => RawData[3] = value;
    }
}

/// <summary>
/// Remote response message
/// </summary>
public class TMCLReply : TMCLStructure
{
    public TMCLReply()
    {
        ModuleIndex = 1;
        CommandIndex = 3;
    }

    public bool Matches(TMCLCommand cmd)
    {
        // Only module and command are compared; type, bank and value are not checked.
        return cmd.Module == Module && cmd.Command == Command;
    }

    public byte ReplyAddress
    {
        get => RawData[0];
        set => RawData[0] = value;
    }

    public TMCLStatus Status
    {
        get => (TMCLStatus)RawData[2];
        set => RawData[2] = (byte)value;
    }
}
