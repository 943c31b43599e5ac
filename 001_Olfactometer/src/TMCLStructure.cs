/*
 * Models the fixed 9-byte frames of the TMCL protocol. Commands and replies share one byte array
 * whose last byte is a checksum and whose bytes 4 to 7 hold a big-endian 32-bit value. Each
 * subclass sets which byte positions hold the module address and the command id, so the common
 * accessors work on both layouts. Packed refreshes the checksum before handing out the array, and
 * a reply can be matched against the command it answers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace Olfactometer
{
  public abstract class TMCLStructure
  {
    public static readonly byte MainboardModuleAddr = 1;
    public static readonly byte EncoderModuleAddr = 3;

    protected byte[] _rawData;

    protected TMCLStructure()
    {
      this._rawData = new byte[9];
    }

    public byte[] Packed
    {
      get
      {
        // The returned array is the internal buffer itself, so later property changes show up in
        // it.
        this._rawData[8] = this.ComputeChecksum();
        return this._rawData;
      }
      set
      {
        // A frame set here is stored as given, without checking its checksum; use HasValidChecksum
        // for that.
        if (value.Length != 9)
        {
          throw new ArgumentException("array with invalid length provided.");
        }
        this._rawData = value;
      }
    }

    public byte Module
    {
      get
      {
        return this._rawData[ModuleIndex];
      }

      set
      {
        this._rawData[ModuleIndex] = value;
      }
    }

    public TMCL_COMMAND CommandID
    {
      get
      {
        return (TMCL_COMMAND)this._rawData[CommandIndex];
      }

      set
      {
        this._rawData[this.CommandIndex] = (byte)value;
      }
    }

    protected int CommandIndex { get; set; }

    protected int ModuleIndex { get; set; }

    public int Value
    {
      get
      {
        // Bytes 4 to 7 are big-endian and are reversed around BitConverter, so 1000 is stored as
        // 00 00 03 E8.
        return BitConverter.ToInt32(
            this._rawData.Skip(4).Take(4).Reverse().ToArray(),
            0);
      }

      set
      {
        BitConverter.GetBytes(value).
            Reverse().
            ToArray().CopyTo(this._rawData, 4);
      }
    }

    public bool HasValidChecksum()
    {
      return this._rawData[8] == this.ComputeChecksum();
    }

    public byte ComputeChecksum()
    {
      byte sum = 0;
      // Sums bytes 0 to 7 and wraps modulo 256, so 0xFF plus 0x02 gives 0x01.
      for (var i = 0; i < this._rawData.Length - 1; i++)
      {
        sum += this._rawData[i];
      }
      return sum;
    }

    public override string ToString()
    {
      var cmdid_string = Enum.GetName(typeof(TMCL_COMMAND), this._rawData[CommandIndex]) ?? "UNKNOWN";
      return string.Format("{0}=[0x{1:X2}:0x{2:X2}:0x{3:X2}:0x{4:X2}:0x{5:X8}/{6}-{7}]",
          this.GetType().Name,
          this._rawData[0],
          this._rawData[1],
          this._rawData[2],
          this._rawData[3],
          this.Value,
          this.Value,
          cmdid_string);
    }
  }

  public class TMCLCommand : TMCLStructure
  {
    public TMCLCommand()
      : base()
    {
      // ModuleIndex is still 0 here, the same value set on the next line, so the address lands in
      // byte 0.
      this.Module = TMCLStructure.MainboardModuleAddr;
      this.ModuleIndex = 0;
      this.CommandIndex = 1;
    }

    public byte Type
    {
      get
      {
        return this._rawData[2];
      }

      set
      {
        this._rawData[2] = value;
      }
    }

    public byte MotorOrBank
    {
      get
      {
        return this._rawData[3];
      }

      set
      {
        this._rawData[3] = value;
      }
    }
  }

  public class TMCLReply : TMCLStructure
  {
    public TMCLReply()
      : base()
    {
      // In a reply the reply address is at byte 0, the module at 1, the status at 2 and the
      // command id at 3.
      this.ModuleIndex = 1;
      this.CommandIndex = 3;
    }

    public bool Matches(TMCLCommand cmd)
    {
      return (this.Module == cmd.Module && this.CommandID == cmd.CommandID);
    }

    public byte ReplyAddress
    {
      get
      {
        return this._rawData[0];
      }

      set
      {
        this._rawData[0] = value;
      }
    }

    public TMCL_STATUS Status
    {
      get
      {
        return (TMCL_STATUS)this._rawData[2];
      }
      set
      {
        this._rawData[2] = (byte)value;
      }
    }
  }

  public static class Extensions
  {
    public static bool IsNotEmpty(this IList<int> list)
    {
      // Null counts as empty.
      return list != null && list.Count > 0;
    }
  }
}
