/*
 * Which tray shapes the 3D tray detectors look for: the three-leg large tray, the two-leg tray,
 * or either.
 */
namespace ClumsyDance.ClumsyDance.Detectors {
    public enum TrayType {
        Any3D,
        Large,
        TwoLeg3D
    }
}
