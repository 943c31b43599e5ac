/*
 * Sends text properties to the touch panels through a seat aggregate. Each command forwards a
 * bound or passed-in value to the panels' root element.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Olfactometer.Evo;
using Olfactometer.TouchInterface;
using Serilog;

namespace EvoControl.ViewModels.HardwareTest;

public partial class PanelPortServiceViewModel : ObservableObject
{
    [ObservableProperty]
    private string serial;

    public EvoSeatAggregate Seats { get; }

    public PanelPortServiceViewModel(EvoSeatAggregate seats)
    {
        Seats = seats;
    }

    /// <summary>
    /// The mask is forwarded unchanged as the root state.
    /// </summary>
    [RelayCommand]
    private void SendInputMask(string mask)
    {
        Seats.ChangePanelProperty("root", "state", mask);
    }

    [RelayCommand]
    private void SendSerialAll()
    {
        // Uses the overload without a seat list, as the load test's opening presentationTime call
        // does. Serial may still be null if nothing was entered.
        Seats.ChangePanelProperty("root", "deviceSerial", Serial);
    }
}
