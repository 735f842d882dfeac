// The battery report of a game controller as GameController.cs decodes it; declared where the
// references in GameController.cs and GameControllerTrackViewModel.cs look for it.
namespace Windows.Gaming.Input.Preview
{
    /// <summary>
    /// A Joy-Con reports 0 to 4; generic pads leave the default, Unknown.
    /// </summary>
    public enum GameControllerBatteryLevel
    {
        Unknown,
        Empty,
        Low,
        Medium,
        Full
    }

    public enum GameControllerBatteryChargingState
    {
        Discharging,
        Charging
    }
}
