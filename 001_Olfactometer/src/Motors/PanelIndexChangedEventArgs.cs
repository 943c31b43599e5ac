/*
 * Carries the mapping a panel selector has reached and the one it left, both fixed by the
 * constructor.
 */
namespace Olfactometer.Motors;

public class PanelIndexChangedEventArgs : EventArgs
{
	public PanelMotorMapping NewPanelIndex { get; private set; }
	public PanelMotorMapping OldPanelIndex { get; private set; }


	public PanelIndexChangedEventArgs(PanelMotorMapping newMapping, PanelMotorMapping oldMapping)
	{
		NewPanelIndex = newMapping;
		OldPanelIndex = oldMapping;
	}



}
