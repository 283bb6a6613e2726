/*
 * Tests ElementGrouper's spatial and mode-based grouping together with ParameterHelper's writes
 * and value counts. AddWall gives each wall a square footprint from minX to maxX on both axes, a
 * height of 0 to 10, and an empty object-name parameter to write into.
 */
using System.Linq;
using ApartmentValidation;
using Autodesk.Revit.DB;
using IdsIfcValidator.Objects;
using Xunit;

namespace IdsIfcValidator.Tests.Objects
{
    public class ObjectsTests
    {
        private static Wall AddWall(Document doc, double minX, double maxX)
        {
            var wall = doc.Add(new Wall { BoundingBox = new BoundingBoxXYZ { Min = new XYZ(minX, minX, 0), Max = new XYZ(maxX, maxX, 10) } });
            wall.AddParameter(ParameterHelper.RusObjectName, "");
            return wall;
        }

        [Fact]
        public void ClustersNearbyElements_WritesNameAndSectionInOneTransaction()
        {
            var doc = new Document();
            // The walls at 0–10 and 12–20 are 2 apart, within the distance of 6.0 passed below, so
            // they join one group. The wall at 200–210 stays alone, which gives group sizes 2 and
            // 1.
            Wall first = AddWall(doc, 0, 10), second = AddWall(doc, 12, 20);
            AddWall(doc, 200, 210);
            // Only the second wall carries the sub-name parameter. Writing to the group therefore
            // updates 2 and records one skip for the first wall's missing sub-name.
            second.AddParameter(ParameterHelper.RusObjectSubName, "");

            ElementGrouper.GroupingResult result = ElementGrouper.BuildSpatialGroups(doc, 6.0);
            Assert.Equal(new[] { 2, 1 }, result.Groups.Select(g => g.ElementIds.Count));
            var row = new ObjectRow(result.Groups[0]);
            // ElementsText shows the group's member count.
            Assert.Equal("2", row.ElementsText);

            LabelBuilder counts;
            // ApplyParameterValues changes parameters, so it runs between Start and Commit of a
            // transaction.
            using (var transaction = new Transaction(doc, "write"))
            {
                transaction.Start();
                counts = ParameterHelper.ApplyParameterValues(doc, row.GetSource().ElementIds, ParameterHelper.RusObjectName, "House A", ParameterHelper.RusObjectSubName, "2");
                transaction.Commit();
            }

            Assert.Equal((2, 1, 0), (counts.Updated, counts.SkippedNoParameter, counts.SkippedReadOnly));
            Assert.Equal("2", second.LookupParameter(ParameterHelper.RusObjectSubName).AsString());
            // CountParameterValues maps each value to the number of elements holding it, and both
            // grouped walls now hold "House A".
            Assert.Equal(2, ParameterHelper.CountParameterValues(doc, doc.Elements.Select(e => e.Id), ParameterHelper.RusObjectName)["House A"]);
            Assert.Equal("House A", first.LookupParameter(ParameterHelper.RusObjectName).AsString());
        }

        [Fact]
        public void GroupsByModelGroupAndBySmallestContainingFootprint()
        {
            var doc = new Document();
            var apartment = doc.Add(new Element { Name = "Apt 01" });
            var twin = doc.Add(new Element { Name = "Apt 01" });
            var seven = doc.Add(new Element { Name = "Apt 7" });
            Wall inner = AddWall(doc, 12, 18), outer = AddWall(doc, 45, 55), outside = AddWall(doc, 500, 510);
            inner.GroupId = seven.Id;
            outer.GroupId = apartment.Id;
            outside.GroupId = twin.Id;

            // The inner wall belongs to "Apt 7". The outer and outside walls belong to two
            // different groups that are both named "Apt 01".
            var byGroup = ElementGrouper.BuildGroupsByMode(doc, OpenIfcDocumentType.Group);
            // Same-named groups get their position as code; the others keep their trailing number.
            Assert.Equal(new[] { "1", "2", "7" }, byGroup.Groups.Select(g => g.CodeText));

            // Workset mode produces no groups here, only the message from Messages.aDc().
            Assert.Equal(ElementGrouper.BuildGroupsByMode(doc, OpenIfcDocumentType.Workset).Message, Localization.Messages.aDc());

            // Scope box A covers 0–100 and box B covers 10–20 inside it. The inner wall (12–18)
            // lies in both and goes to the smaller B, the outer wall (45–55) fits only A, and the
            // outside wall (500–510) fits neither and is skipped.
            doc.Add(new Element { Name = "A", BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(100, 100, 10) } }, BuiltInCategory.OST_VolumeOfInterest);
            doc.Add(new Element { Name = "B", BoundingBox = new BoundingBoxXYZ { Min = new XYZ(10, 10, 0), Max = new XYZ(20, 20, 10) } }, BuiltInCategory.OST_VolumeOfInterest);
            var spatial = ElementGrouper.BuildGroupsByMode(doc, OpenIfcDocumentType.ScopeBox);
            Assert.Equal(new[] { inner.Id }, spatial.Groups.Single(g => g.GroupText == "B").ElementIds);
            Assert.Equal(new[] { outer.Id }, spatial.Groups.Single(g => g.GroupText == "A").ElementIds);
            Assert.Equal(new[] { outside.Id }, spatial.SkippedIds);
        }
    }
}
