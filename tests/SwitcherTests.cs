using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GraphicsSwitcher;
using Lenovo.PowerManager.PWMUICtl;
using Microsoft.Win32;
using Xunit;

// Windows Forms and the adapter state that the stand-in shares don't allow tests side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
   public class SwitcherTests
   {
      /// <summary>
      /// Contains the work of the one thread that all tests use Windows Forms on: Mono's
      /// Application.Exit ends only the message loop of the first thread that used them.
      /// </summary>
      static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

      static SwitcherTests()
      {
         PowerHost.Program.Install();
         Thread ui = new Thread(() => { foreach (Action work in UiWork.GetConsumingEnumerable()) work(); });
         ui.IsBackground = true;
         ui.SetApartmentState(ApartmentState.STA);
         ui.Start();
      }

      /// <summary>
      /// Runs the work on the tests' Windows Forms thread.
      /// </summary>
      static Task OnUiThread(Action work)
      {
         TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
         UiWork.Add(() =>
         {
            try { work(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
         });
         return done.Task;
      }

      [Fact]
      public async Task SwitchesToDedicatedAtStartOnTheCharger()
      {
         await OnUiThread(() =>
         {
            new HybridGraphics().DisablePerformanceGfx();
            PowerHost.Program.SetPowerLine(PowerLineStatus.Online);
            GraphicsAdapterType? switched = null;
            using (Switcher switcher = new Switcher())
            {
               switcher.OnGraphicsSwitch += delegate(GraphicsAdapterType adapter) { switched = adapter; };
               Assert.True(PumpUntil(() => switched != null));
            }
            Assert.Equal(GraphicsAdapterType.Dedicated, switched);
            Assert.True(new HybridGraphics().IsPerformanceGfxEnable());
         });
      }

      [Fact]
      public async Task SwitchesToIntegratedWhenUnplugged()
      {
         await OnUiThread(() =>
         {
            new HybridGraphics().EnablePerformanceGfx();
            PowerHost.Program.SetPowerLine(PowerLineStatus.Online);
            GraphicsAdapterType? switched = null;
            using (Switcher switcher = new Switcher())
            {
               switcher.OnGraphicsSwitch += delegate(GraphicsAdapterType adapter) { switched = adapter; };
               PowerHost.Program.SetPowerLine(PowerLineStatus.Offline);
               Assert.True(PumpUntil(() => switched == GraphicsAdapterType.Integrated));
            }
            Assert.False(new HybridGraphics().IsPerformanceGfxEnable());
         });
      }

      [Fact]
      public async Task TrayProgramShowsTheAdapterAndExits()
      {
         Task main = OnUiThread(() =>
         {
            new HybridGraphics().DisablePerformanceGfx();
            PowerHost.Program.SetPowerLine(PowerLineStatus.Online);
            PowerHost.Program.Main();
         });

         // The program's own thread pumps its messages; this one only waits.
         Assert.True(SpinWait.SpinUntil(() => TrayIcon() != null
            && TrayIcon().Text == "Graphics switcher (dedicated)", 15000));
         MenuItem exit = TrayIcon().ContextMenu.MenuItems[0];
         Assert.Equal("Exit", exit.Text);
         Application.OpenForms[0].BeginInvoke(new Action(exit.PerformClick));
         Assert.Same(main, await Task.WhenAny(main, Task.Delay(15000)));
      }

      [Fact]
      public async Task SwitchErrorsAreLoggedAndRaiseNothing()
      {
         await OnUiThread(() =>
         {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string dll = Path.Combine(folder, "PWMUICtl.dll");
            Directory.CreateDirectory(folder);
            try
            {
               Registry.LocalMachine.DeleteSubKeyTree(PowerHost.Program.ServiceKeyName, false);
               Assert.Equal("Could not get path of PWMUICtl.dll.", LoggedSwitchError());

               using (RegistryKey service = Registry.LocalMachine.CreateSubKey(PowerHost.Program.ServiceKeyName))
                  service.SetValue("ImagePath", "\"" + Path.Combine(folder, "svc.exe").Replace('/', '\\') + "\"");
               Assert.Equal(string.Format("Could not load \"{0}\".", dll.Replace('/', '\\')), LoggedSwitchError());

               File.Copy(typeof(Switcher).Assembly.Location, dll);
               Assert.Equal("Could not find HybridGraphics type in PWMUICtl.dll.", LoggedSwitchError());
            }
            finally
            {
               PowerHost.Program.RegisterService();
               Directory.Delete(folder, true);
            }
         });
      }

      /// <summary>
      /// Starts a Switcher and returns the first entry it adds to the GraphicsSwitcher log,
      /// after checking that it raised no switch.
      /// </summary>
      static string LoggedSwitchError()
      {
         using (EventLog log = new EventLog(Switcher.EventLogSourceName))
         {
            int before = EventLog.Exists(Switcher.EventLogSourceName) ? log.Entries.Count : 0;
            bool switched = false;
            string message = null;
            using (Switcher switcher = new Switcher())
            {
               switcher.OnGraphicsSwitch += delegate { switched = true; };
               // The local event log shows an entry's file before the entry can be read from it.
               Assert.True(PumpUntil(() =>
               {
                  try { message = log.Entries[before].Message; }
                  catch (Exception) { }
                  return message != null;
               }));
            }
            Assert.False(switched);
            return message;
         }
      }

      /// <summary>
      /// Returns the tray icon of the SwitcherTest program once its Main has made it.
      /// </summary>
      static NotifyIcon TrayIcon()
      {
         foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            if (assembly.GetName().Name == "SwitcherTest")
               return (NotifyIcon)assembly.GetType("SwitcherTest.Program")
                  .GetField("SwitcherNotifyIcon").GetValue(null);
         return null;
      }

      /// <summary>
      /// Pumps this thread's messages until the condition holds or 15 seconds have passed.
      /// </summary>
      static bool PumpUntil(Func<bool> condition)
      {
         Stopwatch watch = Stopwatch.StartNew();
         while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(15))
         {
            Application.DoEvents();
            Thread.Sleep(20);
         }
         return condition();
      }
   }
}
