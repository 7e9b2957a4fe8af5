using System;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;

namespace GraphicsSwitcher
{
   /// <summary>
   /// Represents the type of a graphics adapter.
   /// </summary>
   public enum GraphicsAdapterType
   {
      /// <summary>
      /// Represents the adapter type of a graphics adapter that draws graphics
      /// at a lower performance level using less power.
      /// </summary>
      Integrated = 0,
      
      /// <summary>
      /// Represents the adapter type of a graphics adapter that draws graphics
      /// at a higher performance level using more power.
      /// </summary>
      Dedicated = 1
   }

   /// <summary>
   /// Represents a method that is called when a graphics adapter switch occurs.
   /// </summary>
   /// <param name="activeAdapter">
   /// Contains the type of graphics adapter that is active after the switch has
   /// occurred.
   /// </param>
   public delegate void GraphicsSwitchedDelegate(GraphicsAdapterType activeAdapter);

   /// <summary>
   /// A form that listens to incoming Windows messages regarding power state.
   /// </summary>
   public class PowerMsgForm : Form
   {
      /// <summary>
      /// Contains the message sent when the window is created.
      /// </summary>
      private const int WM_CREATE = 0x0001;

      /// <summary>
      /// Contains the message sent on power management events.
      /// </summary>
      private const int WM_POWERBROADCAST = 0x0218;

      /// <summary>
      /// Contains the power management event sent when the power status changes.
      /// </summary>
      private const int PBT_APMPOWERSTATUSCHANGE = 0x000A;

      /// <summary>
      /// Occurs when a graphics adapter switch is performed.
      /// </summary>
      public event GraphicsSwitchedDelegate OnGraphicsSwitch;

      /// <summary>
      /// Overrides the WndProc method to intercept Windows messages.
      /// </summary>
      protected override void WndProc(ref Message m)
      {
         // Set the graphics adapter according to the current power source
         // when the window is created.
         if (m.Msg == WM_CREATE)
         {
            SetPowerState(
                 SystemInformation.PowerStatus.PowerLineStatus 
               == PowerLineStatus.Online
            );
         }
         // Check if the computer is connected or disconnected to a power
         // source.
         if (m.Msg == WM_POWERBROADCAST)
         {
            if (m.WParam.ToInt32() == PBT_APMPOWERSTATUSCHANGE) 
            {
               SetPowerState(
                    SystemInformation.PowerStatus.PowerLineStatus 
                  == PowerLineStatus.Online
               );
            }
            // Every WM_POWERBROADCAST returns here without reaching base.WndProc, whatever its
            // wParam, so only a power status change leads to a switch.
            return;
         }
         base.WndProc(ref m);
      }

      /// <remarks>
      /// Contains the most recent time that a graphics adapter switch was
      /// attempted.
      /// </remarks>
      private static DateTime MostRecentSetTime = DateTime.MinValue;

      /// <remarks>
      /// Contains the lock object that will be used while accessing
      /// MostRecentSetTime.
      /// </remarks>
      private static readonly Object MostRecentSetTimeLockObj = new Object();

      /// <summary>
      /// Performs power state detection and switches graphics adapters in
      /// the order requested by the user.
      /// </summary>
      /// <param name="setPerformanceState">
      /// Contains a value dictatting if the graphics adapter should be switched
      /// to dedicated mode (GraphicsAdapterType.Dedicated) or integrated mode
      /// (GraphicsAdapterType.Integrated).
      /// </param>
      private void SetPowerState(bool setPerformanceState)
      {
         // Switching adapters is done in a seperate thread so it doesnt block
         // the Windows message queue and simply wait for the performance state
         // to change.
         Thread SetPowerStateThreadObj = new Thread(
            new ParameterizedThreadStart(SetPowerStateThread)
         );
         // A new thread is started for every request. It is a foreground thread, so the process
         // stays alive until it ends. That can take up to 31 retries of 3000 ms, about 93 seconds.
         SetPowerStateThreadObj.Start(setPerformanceState);
      }

      /// <summary>
      /// Contains the thread the SetPowerState instructions are done in.
      /// </summary>
      /// <param name="setPerformanceState">
      /// Contains a value dictatting if the graphics adapter should be switched
      /// to dedicated mode or integrated mode.
      /// </param>
      private void SetPowerStateThread(Object setPerformanceState)
      {
         // setPerformanceState is required to be of type bool.
         if (!(setPerformanceState is bool))
         {
            // SetPowerState always passes a bool, so this only guards other callers. The exception
            // would be raised on the worker thread.
            throw new ArgumentException("setPerformanceState must be of type bool.");
         }

         DateTime ThisSetTime = DateTime.Now;

         lock (MostRecentSetTimeLockObj)
         {
            // The latest timestamp marks the request that wins. Older threads see a later value
            // and stop without forcing their own state.
            MostRecentSetTime = ThisSetTime;
         }
         
         #region Initiazliation of HybridGraphics
         String PWMUICtlPath;
         try
         {
            // OpenSubKey returns null when the key is missing, so that case ends in the catch
            // below. The quotes are trimmed because ImagePath may be quoted when it contains
            // spaces.
            using (RegistryKey ServiceKey = Registry.LocalMachine.OpenSubKey(
               @"SYSTEM\CurrentControlSet\services\Power Manager DBC Service"))
            {
               PWMUICtlPath =
                  ((String)ServiceKey.GetValue("ImagePath")).Trim('\"');
            }
            // This keeps the directory with its trailing backslash. For example, "C:\Dir\svc.exe"
            // becomes "C:\Dir\PWMUICtl.dll".
            PWMUICtlPath =
                 PWMUICtlPath.Substring(0, PWMUICtlPath.LastIndexOf('\\') + 1)
               + "PWMUICtl.dll";
         }
         catch (Exception)
         {
            WriteErrorToEventLog("Could not get path of PWMUICtl.dll.");
            return;
         }

         Assembly PWMUICtlDLL;
         try
         {
            PWMUICtlDLL = Assembly.LoadFrom(PWMUICtlPath);
         }
         catch (Exception)
         {
            WriteErrorToEventLog(
               String.Format("Could not load \"{0}\".", PWMUICtlPath)
            );
            return;
         }

         Type HybridGraphicsType = null;
         // Each module is searched in turn and the first one containing the type wins. Lookup
         // errors in one module do not stop the search.
         foreach (Module moduleObj in PWMUICtlDLL.GetModules())
         {
            try
            {
               HybridGraphicsType = moduleObj.GetType(
                  "Lenovo.PowerManager.PWMUICtl.HybridGraphics"
               );
            }
            catch (Exception) { }
            if (HybridGraphicsType != null)
               break;
         }
         if (HybridGraphicsType == null) {
            WriteErrorToEventLog(
               "Could not find HybridGraphics type in PWMUICtl.dll."
            );
            return;
         }

         Object HybridGraphicsObj;
         try
         {
            HybridGraphicsObj = Activator.CreateInstance(HybridGraphicsType);
         }
         catch (Exception)
         {
            WriteErrorToEventLog("Could not instanciate HybridGraphics.");
            return;
         }

         if (!(bool)HybridGraphicsType.GetMethod("IsCapable")
               .Invoke(HybridGraphicsObj, null))
         {
            WriteErrorToEventLog(
               "Graphics adapter is not capable of dynamic switching."
            );
            return;
         }

         HybridGraphicsType.GetProperty("ShowWarningMessage")
            .SetValue(HybridGraphicsObj, true, null);

         #endregion Initiazliation of HybridGraphics

         int RetryCounter = 0;

         // Wait until the active graphics adapter is detected to update. When
         // the computer is set to switch graphics adapters on power state
         // transitions a slight amount of latency is seen between when the
         // power line state changes and when the adapter actually switches.
         MethodInfo IsPerformanceGfxEnable =
            HybridGraphicsType.GetMethod("IsPerformanceGfxEnable");
         MethodInfo EnableDisablePerformanceGfx = HybridGraphicsType.GetMethod(
            (bool)setPerformanceState 
               ? "EnablePerformanceGfx" : "DisablePerformanceGfx"
         );
         // The first check comes before any sleep, so nothing is forced when the adapter already
         // matches. The loop exits once the state matches, once a newer request exists, or once
         // the retries run out.
         while ((bool)IsPerformanceGfxEnable.Invoke(HybridGraphicsObj, null) 
                  != (bool)setPerformanceState)
         {
            // Test between each call of SetPerformanceState to account for the
            // latency of graphics adapter switching.
            Thread.Sleep(Switcher.RetryLatency);

            // If a newer graphics adapter switch has been performed then
            // we should not try to force that switch as well. Simply pretend
            // that this switch request was fullfilled and exit the thread.
            lock (MostRecentSetTimeLockObj)
            {
               // Ensure the most recent time value is a LATER one calling
               // > and not a SMALLER one calling !=.
               if (MostRecentSetTime > ThisSetTime)
                  return;
               else
                  EnableDisablePerformanceGfx.Invoke(HybridGraphicsObj, null);
            }

            // If we have retried enough just exit.
            if (RetryCounter >= Switcher.RetryCount)
               break;

            RetryCounter++;
         }
         // Listeners are notified only when the final state matches the request. A request that is
         // superseded or that runs out of retries raises nothing.
         if ((bool)IsPerformanceGfxEnable.Invoke(HybridGraphicsObj, null) 
                  == (bool)setPerformanceState)
         {
            // See if we can raise the graphics adaptered changed event.
            if (OnGraphicsSwitch != null)
            {
               // The event is raised on the worker thread, not the UI thread, so handlers that
               // touch controls must marshal to their own thread.
               OnGraphicsSwitch(
                  (bool)setPerformanceState 
                     ? GraphicsAdapterType.Dedicated 
                     : GraphicsAdapterType.Integrated
               );
            }
         }
      }

      /// <summary>
      /// Writes a message to the event log. If the program has not been
      /// installed and run this does not throw an exception.
      /// </summary>
      /// <param name="message">
      /// Contains the message to write to the event log.
      /// </param>
      private static void WriteErrorToEventLog(String message)
      {
         try
         {
            // The source name is also used as the log name, matching how the source is created in
            // Switcher; WriteEntry needs the source set.
            using (EventLog WriteErrorToEventLogObj = new EventLog(
               Switcher.EventLogSourceName, ".", Switcher.EventLogSourceName))
            {
               WriteErrorToEventLogObj.EnableRaisingEvents = false;
               WriteErrorToEventLogObj.WriteEntry(message, EventLogEntryType.Error);
            }
         }
         catch (Exception) { }
      }
   }
}
