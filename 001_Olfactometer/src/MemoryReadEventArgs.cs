using System;
using log4net;

namespace Olfactometer
{
  /// <summary>
  /// Content is a single byte, so a read reports only 0 to 255 for a cell.
  /// </summary>
  public class MemoryReadEventArgs : EventArgs
  {
    /// <summary>
    /// Memory cell
    /// </summary>
    public readonly int Cell;

    /// <summary>
    /// Value of content
    /// </summary>
    public readonly byte Content;

    public MemoryReadEventArgs(int cell, byte content)
    {
      Cell = cell;
      Content = content;
    }
  }

}
