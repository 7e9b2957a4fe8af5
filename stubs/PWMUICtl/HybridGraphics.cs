// Stand-in for the power manager's PWMUICtl.dll and the graphics hardware behind it, which can't be
// had here. It holds only what PowerMsgForm calls, and keeps which adapter is on as the hardware
// would: in one place that every instance shares.
namespace Lenovo.PowerManager.PWMUICtl
{
   /// <summary>
   /// Switches between the integrated and the dedicated graphics adapter.
   /// </summary>
   public class HybridGraphics
   {
      /// <summary>
      /// Contains whether the dedicated adapter is on; it starts on the integrated adapter.
      /// </summary>
      private static volatile bool PerformanceGfxEnabled = false;

      /// <summary>
      /// Gets or sets whether a warning is shown before a switch.
      /// </summary>
      public bool ShowWarningMessage { get; set; }

      /// <summary>
      /// Returns whether the adapters can be switched.
      /// </summary>
      public bool IsCapable()
      {
         return true;
      }

      /// <summary>
      /// Returns whether the dedicated adapter is on.
      /// </summary>
      public bool IsPerformanceGfxEnable()
      {
         return PerformanceGfxEnabled;
      }

      /// <summary>
      /// Turns the dedicated adapter on.
      /// </summary>
      public void EnablePerformanceGfx()
      {
         PerformanceGfxEnabled = true;
      }

      /// <summary>
      /// Turns the dedicated adapter off.
      /// </summary>
      public void DisablePerformanceGfx()
      {
         PerformanceGfxEnabled = false;
      }
   }
}
