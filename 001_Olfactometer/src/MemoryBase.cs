/*
 * Base for memory-cell actors. It keeps a local integer array of cells and checks indexes against
 * it, while subclasses do the real cell reads and writes through WriteCell and ReadCell. Reads
 * through the indexer come straight from the local array, but writes go through WriteCell aimed at
 * RAM. Subclasses report their results by raising the read and command events.
 */
using System;
using log4net;
using Olfactometer.Base;

namespace Olfactometer
{
  public abstract class MemoryBase : IActor
  {
    public event EventHandler<MemoryReadEventArgs> MemoryReadEvent;
    public event EventHandler<CommandEventArgs> CommandEvent = null;

    protected static readonly ILog Logger = LogManager.GetLogger("MemoryBase");

    /// <summary>
    /// Return count of memory cells
    /// </summary>
    public int MemorySize => (this._memory != null) ? this._memory.Length : 0;

    /// <summary>
    /// Access memory
    /// </summary>
    /// <param name="idx">Index of memory cell</param>
    /// <returns>Value from memory cell</returns>
    public int? this[int idx]
    {
      get
      {
        // An invalid index, or no array at all, yields null after CheckAccess logs an error, so
        // callers must handle null.
        if (CheckAccess(idx))
        {
          return this._memory[idx];
        }
        return null;
      }

      set
      {
        // Out-of-range writes are dropped, leaving only the logged error.
        if (CheckAccess(idx))
        {
          WriteCell(idx, value, MemoryLocation.RAM);
        }
      }
    }

    public abstract void WriteCell(int cell, int? value, MemoryLocation memLoc, bool updateImage = true);

    public abstract void ReadCell(int cell, MemoryLocation memLoc);

    protected virtual void OnMemoryReadEvent(MemoryReadEventArgs e)
    {
      MemoryReadEvent?.Invoke(this, e);
    }

    protected bool CheckAccess(int idx)
    {
      if ((this._memory != null) && (idx >= 0) && (idx < this._memory.Length))
      {
        return true;
      }
      Logger.Error($"access to invalid memory cell {idx}");
      return false;
    }

    protected void OnCommandEvent(CommandEventArgs e)
    {
      CommandEvent?.Invoke(this, e);
    }

    protected int[] _memory; // actual memory


    protected MemoryBase() { }
  }

}
