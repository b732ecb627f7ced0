/*
 * The public operation of SystemUtility: resetting the controller's system memory.
 */
namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// Resets the controller's system memory through its web server.
  /// </summary>
  public interface ISystemUtility {
    void InitializeSRAM();
  }
}
