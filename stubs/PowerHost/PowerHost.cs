// Stand-in for the Windows power host, which Mono and this machine lack. It registers the power
// manager's service so that PWMUICtl.dll is found beside it, answers SystemInformation.PowerStatus
// with the power line it keeps, and sends WM_POWERBROADCAST to the open forms when that line
// changes. Its Main runs SwitcherTest.exe in the same process while "online" or "offline" typed
// on standard input plugs or unplugs the charger.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using HarmonyLib;
using Microsoft.Win32;

namespace PowerHost
{
   /// <summary>
   /// Stands in for the Windows power host.
   /// </summary>
   public static class Program
   {
      /// <summary>
      /// Contains the message sent on power management events.
      /// </summary>
      private const int WM_POWERBROADCAST = 0x0218;

      /// <summary>
      /// Contains the power management event sent when the power status changes.
      /// </summary>
      private const int PBT_APMPOWERSTATUSCHANGE = 0x000A;

      /// <summary>
      /// Contains the registry key of the power manager's service.
      /// </summary>
      public const string ServiceKeyName =
         @"SYSTEM\CurrentControlSet\services\Power Manager DBC Service";

      /// <summary>
      /// Contains the current power line.
      /// </summary>
      private static volatile PowerLineStatus PowerLine = PowerLineStatus.Online;

      /// <summary>
      /// Registers the service, answers PowerStatus, starts on Online, runs SwitcherTest.exe and
      /// reads "online" or "offline" from standard input meanwhile.
      /// </summary>
      [STAThread]
      public static int Main()
      {
         Install();
         Thread ReadPowerLineThreadObj = new Thread(ReadPowerLine);
         ReadPowerLineThreadObj.IsBackground = true;
         ReadPowerLineThreadObj.Start();
         return AppDomain.CurrentDomain.ExecuteAssembly(
            Path.Combine(OwnFolder(), "SwitcherTest.exe")
         );
      }

      /// <summary>
      /// Registers the power manager's service in this program's folder and patches
      /// SystemInformation.PowerStatus to answer with the current power line.
      /// </summary>
      public static void Install()
      {
         RegisterService();
         new Harmony("PowerHost").Patch(
            AccessTools.PropertyGetter(typeof(SystemInformation), "PowerStatus"),
            new HarmonyMethod(typeof(Program), "PowerStatusPrefix")
         );
      }

      /// <summary>
      /// Writes the service's ImagePath: this program, quoted, with backslashes as on Windows.
      /// </summary>
      public static void RegisterService()
      {
         using (RegistryKey ServiceKey =
                  Registry.LocalMachine.CreateSubKey(ServiceKeyName))
         {
            ServiceKey.SetValue(
               "ImagePath",
               "\"" + Path.Combine(OwnFolder(), "PowerHost.exe").Replace('/', '\\') + "\""
            );
         }
      }

      /// <summary>
      /// Sets the power line and, when it changes, delivers WM_POWERBROADCAST with
      /// PBT_APMPOWERSTATUSCHANGE to the WndProc of each open form on the form's own thread.
      /// </summary>
      public static void SetPowerLine(PowerLineStatus powerLine)
      {
         if (PowerLine == powerLine)
            return;
         PowerLine = powerLine;

         MethodInfo WndProc = typeof(Control).GetMethod(
            "WndProc", BindingFlags.NonPublic | BindingFlags.Instance
         );
         foreach (Form FormObj in new ArrayList(Application.OpenForms))
         {
            Form Target = FormObj;
            Target.BeginInvoke(new Action(delegate
            {
               WndProc.Invoke(Target, new Object[] {
                  Message.Create(Target.Handle, WM_POWERBROADCAST,
                     new IntPtr(PBT_APMPOWERSTATUSCHANGE), IntPtr.Zero)
               });
            }));
         }
      }

      /// <summary>
      /// Replaces the getter of SystemInformation.PowerStatus, which Mono lacks.
      /// </summary>
      private static bool PowerStatusPrefix(ref PowerStatus __result)
      {
         // Mono's PowerStatus is made by its internal constructor (BatteryChargeStatus, int,
         // float, int, PowerLineStatus).
         __result = (PowerStatus)Activator.CreateInstance(
            typeof(PowerStatus), BindingFlags.NonPublic | BindingFlags.Instance, null,
            new Object[] { BatteryChargeStatus.Unknown, -1, 1.0f, -1, PowerLine }, null
         );
         return false;
      }

      /// <summary>
      /// Reads lines from standard input: "online" plugs the charger, "offline" unplugs it.
      /// </summary>
      private static void ReadPowerLine()
      {
         String Line;
         while ((Line = Console.ReadLine()) != null)
         {
            if (Line.Trim() == "online")
               SetPowerLine(PowerLineStatus.Online);
            else if (Line.Trim() == "offline")
               SetPowerLine(PowerLineStatus.Offline);
         }
      }

      /// <summary>
      /// Returns the folder this program runs from.
      /// </summary>
      private static String OwnFolder()
      {
         return AppDomain.CurrentDomain.BaseDirectory;
      }
   }
}
