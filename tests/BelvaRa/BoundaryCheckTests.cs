/*
 * Checks the area-boundary scan and repair on a small document. A shared Model draws two squares
 * of area boundary lines in one area plan, one with a gap at a corner and one with an extra line
 * lying on an edge, and places an area in each. Each test builds a fresh Model and scans it with
 * AreaAnalyzer.Scan. It then checks the findings, repairs with BoundaryRepair.Fix and scans again,
 * writes CSV and HTML reports, or reads a BCF archive against the scan. The later tests change the
 * model to pin down the snap tolerance, dangling and short lines, pinned lines and holes the area
 * value leaves in.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelvaRa.Core;
using BelvaRa.UI;
using Xunit;

namespace IdsIfcValidator.Tests.BelvaRa
{
    public class BoundaryCheckTests
    {
        /// <summary>
        /// One millimetre in feet, the unit the geometry here is measured in: 1 / 304.8 is about
        /// 0.00328 ft, so 10 * Mm is a 10 mm length.
        /// </summary>
        private const double Mm = 1 / 304.8;

        /// <summary>An area plan with two squares of boundary lines: one with a 10 mm gap at a corner, one with an
        /// extra line lying on half of its bottom edge; an area placed in each.</summary>
        private sealed class Model
        {
            public readonly Document Doc = new Document();
            public readonly ViewPlan Plan;
            public readonly SketchPlane Sketch;
            public readonly Area GapArea, OverlapArea;
            public readonly ModelCurve GapBottom, GapRight, Extra;

            public Model()
            {
                Level level = Doc.Add(new Level { Name = "L1" });
                AreaScheme scheme = Doc.Add(new AreaScheme { Name = "Gross" });
                Plan = Doc.Add(new ViewPlan { Name = "Areas L1", GenLevel = level, AreaSchemeId = scheme.Id });
                Sketch = SketchPlane.Create(Doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
                // Gap square from (0,0) to (10,10): its bottom edge stops 10 mm short of (10,0),
                // so it never meets GapRight at that corner, and the other three edges are drawn
                // closed.
                GapBottom = Line(0, 0, 10 - 10 * Mm, 0); GapRight = Line(10, 0, 10, 10); Line(10, 10, 0, 10); Line(0, 10, 0, 0);
                // Second square from (20,0) to (30,10), closed, and Extra runs from (20,0) to
                // (25,0) on the first half of its bottom edge.
                Line(20, 0, 30, 0); Line(30, 0, 30, 10); Line(30, 10, 20, 10); Line(20, 10, 20, 0); Extra = Line(20, 0, 25, 0);
                GapArea = Doc.Create.NewArea(Plan, new UV(5, 5));
                OverlapArea = Doc.Create.NewArea(Plan, new UV(25, 5));
                Doc.Regenerate();
            }

            public ModelCurve Line(double x0, double y0, double x1, double y1)
                => Doc.Create.NewAreaBoundaryLine(Sketch, Autodesk.Revit.DB.Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)), Plan);

            /// <summary>
            /// Uses default FixOptions when a test passes none.
            /// </summary>
            public ScanResult Scan(FixOptions opts = null) => AreaAnalyzer.Scan(Doc, opts ?? new FixOptions(), null);
            /// <summary>
            /// Picks the one diagnosis for the given area, and Single throws if the scan reports
            /// that area more or less than once.
            /// </summary>
            public AreaDiag Diag(ScanResult scan, Area area) => scan.Areas.Single(a => a.AreaId == area.Id);
        }

        [Fact]
        public void ScanFindsTheGapAndTheOverlap()
        {
            var m = new Model();
            ScanResult scan = m.Scan();

            AreaDiag gap = m.Diag(scan, m.GapArea), overlap = m.Diag(scan, m.OverlapArea);
            Assert.Equal(AreaStatus.Broken, gap.Status);
            Finding notEnclosed = Assert.Single(gap.Findings);
            Assert.Equal(IssueKind.NotEnclosed, notEnclosed.Kind);
            // The culprits are the two lines whose ends fail to meet at the gap corner, compared
            // by id value so their order does not matter.
            Assert.Equal(new[] { m.GapBottom.Id, m.GapRight.Id }.OrderBy(i => i.Value), notEnclosed.Culprits.OrderBy(i => i.Value));
            Assert.Equal(AreaStatus.Warning, overlap.Status);
            Assert.Equal(IssueKind.Overlap, Assert.Single(overlap.Findings).Kind);
            // The overlap square still measures 10 x 10 = 100 sq ft, since the extra line lies on
            // an edge and changes no area.
            Assert.Equal(100, overlap.IfcAreaSqFt, 6);

            // Two line defects: the gap at the corner and the Extra line.
            Assert.Equal(2, scan.Lines.Count);
            LineDiag gapLine = scan.Lines.Single(l => l.Kind == IssueKind.Gap);
            // The gap is reported in feet, and dividing by Mm gives 10, the millimetres left out
            // of GapBottom.
            Assert.Equal(10, gapLine.ValueFt / Mm, 3);
            Assert.Equal(m.Extra.Id, scan.Lines.Single(l => l.Kind == IssueKind.Overlap).LineId);
        }

        [Fact]
        public void FixClosesTheGapAndRemovesTheOverlap_RescanFindsNone()
        {
            var m = new Model();
            ScanResult scan = m.Scan();

            FixReport report = BoundaryRepair.Fix(m.Doc, scan.Areas, scan.Lines, new FixOptions(), null);

            // One line is added to bridge the gap and one is deleted, the Extra line.
            Assert.Equal(1, report.Added);
            Assert.Equal(1, report.Deleted);
            Assert.False(m.Extra.IsValidObject);
            ScanResult after = m.Scan();
            Assert.All(after.Areas, a => Assert.Equal(AreaStatus.Ok, a.Status));
            Assert.Empty(after.Lines);
            // With the gap closed the area becomes the full 10 x 10 square.
            Assert.Equal(100, m.GapArea.Area, 3);
        }

        [Fact]
        public void DryRunChangesNothing()
        {
            var m = new Model();
            ScanResult scan = m.Scan();
            int elements = m.Doc.Elements.Count;

            FixReport report = BoundaryRepair.Fix(m.Doc, scan.Areas, scan.Lines, new FixOptions { DryRun = true }, null);

            // The log holds the two planned changes, an add and a delete, while the element count,
            // the Extra line and the rescan show that nothing was applied.
            Assert.Equal(2, report.Log.Count);
            Assert.Equal(elements, m.Doc.Elements.Count);
            Assert.True(m.Extra.IsValidObject);
            ScanResult after = m.Scan();
            Assert.Equal(AreaStatus.Broken, m.Diag(after, m.GapArea).Status);
            Assert.Equal(2, after.Lines.Count);
        }

        [Fact]
        public void ReportsListTheFindings()
        {
            var m = new Model();
            ScanResult scan = m.Scan();
            string csv = Path.GetTempFileName(), html = Path.GetTempFileName();
            try
            {
                Report.WriteCsv(csv, scan);
                Report.WriteHtml(html, scan);
                string[] rows = File.ReadAllLines(csv);
                // header, one row per area finding, one per line defect
                Assert.Equal(1 + 2 + 2, rows.Length);
                // Rows are split by ';' and start with the record type and the element id.
                Assert.Contains(rows, r => r.StartsWith("BelvaReportArea;" + m.GapArea.Id.Value + ";") && r.Contains(Titles.Of(IssueKind.NotEnclosed)));
                Assert.Contains(rows, r => r.StartsWith("BelvaReportLine;" + m.Extra.Id.Value + ";") && r.Contains(Titles.Of(IssueKind.Overlap)));
                string page = File.ReadAllText(html);
                Assert.Contains("<td>" + m.Extra.Id.Value + "</td>", page);
                Assert.Contains(Titles.Of(IssueKind.Gap), page);
            }
            finally { File.Delete(csv); File.Delete(html); }
        }

        [Fact]
        public void BcfTopicTicksTheMatchingRow()
        {
            var m = new Model();
            ScanResult scan = m.Scan();
            string bcf = Path.GetTempFileName();
            try
            {
                // GetTempFileName creates an empty file, and ZipFile.Open in Create mode throws if
                // the file already exists, so it is deleted first.
                File.Delete(bcf);
                using (ZipArchive zip = ZipFile.Open(bcf, ZipArchiveMode.Create))
                {
                    Write(zip, "t1/markup.bcf", "<Markup><Topic Guid=\"t1\" TopicStatus=\"Open\"><Title>Gap</Title></Topic></Markup>");
                    // The viewpoint names the gap area by its Revit id in AuthoringToolId, while
                    // the IfcGuid matches no element.
                    Write(zip, "t1/viewpoint.bcfv", "<VisualizationInfo><Components><Selection><Component IfcGuid=\"0abc\"><AuthoringToolId>"
                        + m.GapArea.Id.Value + "</AuthoringToolId></Component></Selection></Components></VisualizationInfo>");
                }

                BcfSelection sel = BcfImporter.Read(bcf);

                Assert.Equal("", sel.Error);
                BcfTopic topic = Assert.Single(sel.Topics);
                Assert.Equal(("Gap", 1), (topic.Title, topic.Count));
                // Only the row whose id value or UniqueId is named in a topic is ticked, so only
                // the gap area comes through.
                List<AreaRow> ticked = scan.Areas.Select(a => new AreaRow(a))
                    .Where(r => BcfImporter.Matches(sel.Topics, r.Diag.IdValue, m.Doc.GetElement(r.Diag.AreaId).UniqueId)).ToList();
                Assert.Equal(m.GapArea.Id, Assert.Single(ticked).Diag.AreaId);
                // A missing file is reported through Error rather than by throwing.
                Assert.NotEqual("", BcfImporter.Read(bcf + ".missing").Error);
            }
            finally { File.Delete(bcf); }
        }

        private static void Write(ZipArchive zip, string name, string text)
        {
            using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        }

        // ---- the rules the analyzer and the repair rest on ----

        [Fact]
        public void EndsWithinTheSnapToleranceAreMovedTogetherNotBridged()
        {
            var m = new Model();
            // The bottom edge now stops 3 mm short, close enough that the fix is expected to move
            // ends rather than add a bridging line.
            m.GapBottom.GeometryCurve = Line.CreateBound(XYZ.Zero, new XYZ(10 - 3 * Mm, 0, 0));
            // Removing Extra leaves the near miss as the only defect.
            m.Doc.Delete(m.Extra.Id);
            m.Doc.Regenerate();
            ScanResult scan = m.Scan();

            FixReport report = BoundaryRepair.Fix(m.Doc, scan.Areas, scan.Lines, new FixOptions(), null);

            Assert.Equal((2, 0), (report.Moved, report.Added));
            Assert.True(m.GapBottom.GeometryCurve.GetEndPoint(1).IsAlmostEqualTo(m.GapRight.GeometryCurve.GetEndPoint(0)));
            Assert.All(m.Scan().Areas, a => Assert.Equal(AreaStatus.Ok, a.Status));
        }

        [Fact]
        public void ShortAndDanglingLinesAreReported_PinnedLinesStayWithoutUnpin()
        {
            var m = new Model();
            // lone stands 20 ft away from both squares, tiny is 2 mm long, and pinned lies over
            // the gap square's bottom edge from 6 to 14, past its corner.
            ModelCurve lone = m.Line(50, 0, 60, 0), tiny = m.Line(70, 0, 70 + 2 * Mm, 0), pinned = m.Line(6, 0, 14, 0);
            pinned.Pinned = true;
            ScanResult scan = m.Scan();
            // The lone line is reported twice as dangling, once per free end.
            Assert.Equal(2, scan.Lines.Count(l => l.LineId == lone.Id && l.Kind == IssueKind.DanglingLine));
            Assert.Equal(IssueKind.ShortSegment, scan.Lines.Single(l => l.LineId == tiny.Id).Kind);

            m.Extra.Pinned = true;
            // Only overlap defects are passed, with Unpin off, so both pinned lines that overlap
            // must be skipped rather than deleted.
            FixReport report = BoundaryRepair.Fix(m.Doc, new List<AreaDiag>(), scan.Lines.Where(l => l.Kind == IssueKind.Overlap).ToList(), new FixOptions { Unpin = false }, null);
            Assert.Equal((0, 2), (report.Deleted, report.Skipped));
            Assert.True(m.Extra.IsValidObject && pinned.IsValidObject);
        }

        [Fact]
        public void HolesTheAreaValueDoesNotSubtractAreLost()
        {
            var doc = new Document();
            // No boundary lines here: the loops are set on the area directly, with a point inside
            // the outer square.
            Area area = doc.Add(new Area { Location = new LocationPoint(new XYZ(1, 1, 0)) });
            // A 10 x 10 outer square with a 2 x 2 hole from 4 to 6.
            area.SetBoundary(new[] { Square(0, 10), Square(4, 6) });
            // The area value ignores the hole, 100 rather than 100 - 4 = 96.
            area.Area = 100;

            AreaDiag d = AreaAnalyzer.Scan(doc, new FixOptions(), null).Areas.Single();

            Assert.True(d.HolesLost);
            // OuterAreaSqFt is the outer square alone, and LoopAreaSqFt is 100 - 4 = 96 with the
            // hole subtracted.
            Assert.Equal((100.0, 96.0), (d.OuterAreaSqFt, d.LoopAreaSqFt));
            // The outer outline is kept and the hole, the second outline, is the one marked lost.
            Assert.Equal(new[] { false, true }, d.Outlines.Select(o => o.Lost));
            Assert.Contains(d.Findings, f => f.Kind == IssueKind.HolesLost);
        }

        private static CurveLoop Square(double lo, double hi)
        {
            var p = new[] { new XYZ(lo, lo, 0), new XYZ(hi, lo, 0), new XYZ(hi, hi, 0), new XYZ(lo, hi, 0) };
            // Four lines corner to corner, and (i + 1) % 4 makes the last line end at the first
            // corner so the loop closes.
            return CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(p[i], p[(i + 1) % 4])).ToList());
        }
    }
}
