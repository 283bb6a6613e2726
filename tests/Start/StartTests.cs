/*
 * Checks start-up and shared infrastructure. It covers the ribbon built by
 * IdsCoreApplication.OnStartup and refusal by both licence guards when no server is reached. It
 * covers RevitDispatcher running queued work only when its external event is raised, and
 * JsonParser's handling of objects, arrays, escapes and malformed input. It also covers
 * MappingLoader reading tab- or semicolon-separated mapping files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ApartmentBuckets;
using ApartmentValidation;
using App.Ui;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IdsIfcValidator;
using Xunit;

namespace IdsIfcValidator.Tests.Start
{
    public class StartTests
    {
        [Fact]
        public void OnStartupRegistersOneButtonPerCommand()
        {
            var controlled = new UIControlledApplication();
            Assert.Equal(Result.Succeeded, new IdsCoreApplication().OnStartup(controlled));

            var buttons = controlled.GetRibbonPanels(IdsCoreApplication.TabName).SelectMany(p => p.GetItems()).OfType<PushButton>().ToList();
            // There is one PushButton per Buttons entry, in the same order, each pointing to its
            // command's full type name.
            Assert.Equal(IdsCoreApplication.Buttons.Select(b => b.Command.FullName), buttons.Select(b => b.ClassName));
        }

        /// <summary>Under Mono the licence dialog cannot load (no WPF): the guard stops there.</summary>
        private static bool? Guard(Func<bool> guard)
        {
            // Only exceptions mentioning PresentationFramework turn into null; any other exception
            // still fails the test.
            try { return guard(); }
            catch (Exception ex) when (ex.Message.Contains("PresentationFramework")) { return null; }
        }

        [Fact]
        public void BothLicenceGuardsRefuseWithoutServer()
        {
            // NotEqual(true, …) accepts both a plain refusal (false) and the dialog failing to
            // load (null).
            Assert.NotEqual(true, Guard(() => ApartmentBuckets.LicenseGuard.EnsureLicensed("test")));
            Assert.NotEqual(true, Guard(() => App.Ui.LicenseGuard.EnsureLicensed("test")));
            Assert.False(LicenseManager.Activate("ANY-KEY").IsLicensed);
            Assert.False(LicenseClient.GetCurrentLicense().D());
        }

        [Fact]
        public void DispatcherRunsQueuedWorkWhenItsEventIsRaised()
        {
            var uiApp = new UIApplication(new Document());
            var ran = new List<UIApplication>();
            RevitDispatcher dispatcher = RevitDispatcher.Create();
            dispatcher.Enqueue(app => ran.Add(app));
            // The throwing item sits between two adding items. The final assert shows a failure
            // does not stop the rest of the queue.
            dispatcher.Enqueue(app => throw new InvalidOperationException("logged, not thrown"));
            dispatcher.Enqueue(app => ran.Add(app));
            // Enqueue only queues the work; nothing runs until RaisePending delivers the
            // UIApplication.
            Assert.Empty(ran);

            ExternalEvent.RaisePending(uiApp);
            Assert.Equal(new[] { uiApp, uiApp }, ran);
        }

        [Fact]
        public void JsonParserReadsObjectsArraysAndNumbers()
        {
            object root = JsonParser.Parse("{\"name\":\"a\\\"b\\u0041\",\"n\":-1.5e2,\"list\":[1,true,null,{\"k\":\"v\"}],\"empty\":{}}");
            Assert.Equal("a\"bA", JsonParser.GetString(root, "name"));
            // Numbers come back as double: -1.5e2 gives -150.0, and 1 in the list gives 1.0.
            Assert.Equal(-150.0, JsonParser.GetValue(root, "n"));
            List<object> list = JsonParser.GetList(root, "list");
            Assert.Equal(new object[] { 1.0, true, null }, list.Take(3));
            Assert.Equal("v", JsonParser.GetString(list[3], "k"));
            // GetString on a number returns null instead of converting it.
            Assert.Null(JsonParser.GetString(root, "n"));
            Assert.Null(JsonParser.GetList(root, "missing"));
            // Both a trailing comma and extra content after the root value raise FormatException.
            Assert.Throws<FormatException>(() => JsonParser.Parse("{\"a\":1,}"));
            Assert.Throws<FormatException>(() => JsonParser.Parse("[1] 2"));
        }

        [Fact]
        public void MappingLoaderReadsSectionsAndColumns()
        {
            string path = Path.GetTempFileName();
            // The header line names the columns, and the "#" line is skipped. Class and key are
            // matched regardless of case ("IfcSpace" and "IFCSPACE", "area" and "Area"). The last
            // line uses ';' instead of tabs.
            File.WriteAllLines(path, new[]
            {
                "Class\tKey\tParameter\tUnit",
                "# comment",
                "IFCSPACE\tArea\tRUS_Area\tm2",
                "IfcSpace\tNumber\tRUS_Number",
                "IFCZONE;Name;RUS_Zone",
            });
            try
            {
                ValueMap map = MappingLoader.Load(path);
                Assert.Equal("RUS_Area", MappingLoader.Lookup("area", map, "IfcSpace", null));
                Assert.Equal("RUS_Number", MappingLoader.Lookup("Number", map, "IFCSPACE", null));
                // Passing a column header such as "Unit" reads that column instead of the
                // parameter. The Number row has no unit, so the lookup gives null.
                Assert.Equal("m2", MappingLoader.Lookup("Area", map, "IFCSPACE", "Unit"));
                // Nested keys are stored under the upper-case class name given in the file.
                Assert.Equal("RUS_Zone", map.Nested["IFCZONE"]["Name"]);
                Assert.Null(MappingLoader.Lookup("Number", map, "IFCSPACE", "Unit"));
                Assert.Null(MappingLoader.Lookup("Area", map, "IFCWALL", null));
                // An unknown class or a null map gives null rather than throwing.
                Assert.Null(MappingLoader.Lookup("Area", null, "IFCSPACE", null));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
