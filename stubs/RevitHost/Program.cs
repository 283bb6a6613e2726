// Host example: plays Revit's part and no more. It reads an add-in manifest, loads the add-in,
// calls OnStartup with a stand-in UIControlledApplication, prints the ribbon it got, runs one
// named command on a small stand-in document while raising pending external events, and calls
// OnShutdown. Usage: RevitHost <manifest.addin> [CommandClass] [--wait seconds]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace RevitHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: RevitHost <manifest.addin> [CommandClass] [--wait seconds]");
                return 2;
            }
            string manifest = Path.GetFullPath(args[0]);
            string command = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal) && !double.TryParse(a, out _));
            int waitIndex = Array.IndexOf(args, "--wait");
            double wait = waitIndex > 0 && waitIndex + 1 < args.Length ? double.Parse(args[waitIndex + 1]) : 0;

            XElement addIn = XDocument.Load(manifest).Root.Element("AddIn");
            string assemblyPath = Path.Combine(Path.GetDirectoryName(manifest),
                addIn.Element("Assembly").Value.Replace('\\', Path.DirectorySeparatorChar));
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            var application = (IExternalApplication)Activator.CreateInstance(assembly.GetType(addIn.Element("FullClassName").Value, true));

            var controlled = new UIControlledApplication();
            Console.WriteLine("OnStartup: " + application.OnStartup(controlled));
            foreach (RibbonPanel panel in controlled.GetRibbonPanels("IDS"))
            {
                Console.WriteLine("Ribbon IDS / " + panel.Name);
                foreach (PushButton button in panel.GetItems().OfType<PushButton>())
                    Console.WriteLine("  [" + button.ItemText.Replace('\n', ' ') + "] " + button.ClassName);
            }

            var uiApp = new UIApplication(CreateDocument());
            if (command != null)
            {
                // Like Revit, the command class comes from the ribbon button that names it.
                string className = controlled.GetRibbonPanels("IDS").SelectMany(p => p.GetItems()).OfType<PushButton>()
                    .Select(b => b.ClassName).FirstOrDefault(n => n == command || n.EndsWith("." + command, StringComparison.Ordinal));
                Type type = className == null ? null : assembly.GetType(className);
                if (type == null)
                {
                    Console.Error.WriteLine("No command " + command);
                }
                else
                {
                    try
                    {
                        string message = "";
                        var data = new ExternalCommandData { Application = uiApp };
                        Result result = ((IExternalCommand)Activator.CreateInstance(type)).Execute(data, ref message, new ElementSet());
                        Console.WriteLine(type.Name + ": " + result + (string.IsNullOrEmpty(message) ? "" : " (" + message + ")"));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(type.Name + " stopped: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }

            // Revit runs raised external events when it is idle; this loop does the same.
            DateTime until = DateTime.UtcNow.AddSeconds(wait);
            do
            {
                ExternalEvent.RaisePending(uiApp);
                Thread.Sleep(50);
            } while (DateTime.UtcNow < until);

            Console.WriteLine("OnShutdown: " + application.OnShutdown(controlled));
            return 0;
        }

        /// <summary>A project with one level, a plan view and two rooms.</summary>
        private static Document CreateDocument()
        {
            var doc = new Document { Title = "Host example" };
            var level = new Level { Name = "Level 1", Elevation = 0 };
            doc.Add(level);
            var plan = new ViewPlan { Name = "Level 1 plan", GenLevel = level };
            doc.Add(plan);
            doc.ActiveView = plan;
            foreach (var (number, name, area) in new[] { ("101", "Living room", 215.0), ("102", "Kitchen", 107.6) })
            {
                doc.Add(new Room { Number = number, Name = name, Area = area, LevelId = level.Id });
            }
            return doc;
        }
    }
}
