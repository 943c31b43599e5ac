/*
 * Holds one motor's settings as plain fields, and its text form is its name.
 */
namespace Olfactometer
{

  public class EvoJsonMotorDescriptor
  {
    public string Name { get; set; }
    public int Wired { get; set; }
    public int Resolution { get; set; }
    public int Steps { get; set; }

    public override string ToString() => Name;
  }
}
