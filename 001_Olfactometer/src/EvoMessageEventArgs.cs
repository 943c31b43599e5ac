/*
 * Event payload with a message text, error and success flags, and caller data.
 */
using System;


namespace Olfactometer
{
  public class EvoMessageEventArgs : EventArgs
  {
    public string Message { get; set; }
    public bool IsError { get; set; }
    public bool IsSuccess { get; set; }
    public object UserData { get; set; }
  }
}
