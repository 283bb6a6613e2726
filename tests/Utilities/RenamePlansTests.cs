/*
 * Checks RenamePlansCommand's private static RenamePlans by calling it through reflection on a
 * document built in the test, then reading the Renamed and Collisions fields of the summary it
 * returns. Each plan takes its level's IfcName parameter if present, otherwise the level name.
 */
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;
using IdsIfcValidator.Utilities;
using Xunit;

namespace IdsIfcValidator.Tests.Utilities
{
    public class RenamePlansTests
    {
        [Fact]
        public void PlansTakeLevelIfcNameOrLevelName_AClashGetsASuffix()
        {
            var doc = new Document();
            var first = doc.Add(new Level { Name = "Level 1" });
            first.AddParameter("IfcName", "E01");
            var second = doc.Add(new Level { Name = "Level 2" });
            // This plan already holds the name E01, so the plan on the first level cannot take
            // that name unchanged.
            doc.Add(new ViewPlan { Name = "E01" });
            var plans = new List<ViewPlan> { doc.Add(new ViewPlan { Name = "A", GenLevel = first }), doc.Add(new ViewPlan { Name = "B", GenLevel = second }) };

            // RenamePlans is what Execute runs behind the licence check.
            MethodInfo rename = typeof(RenamePlansCommand).GetMethod("RenamePlans", BindingFlags.NonPublic | BindingFlags.Static);
            // Null is the invocation target because the method is static.
            object summary = rename.Invoke(null, new object[] { doc, plans });

            Assert.Equal(2, summary.GetType().GetField("Renamed").GetValue(summary));
            // Only the clashing name is recorded: E01 was taken, so the first plan became E01 (2).
            Assert.Equal(new[] { "E01 (2)" }, (List<string>)summary.GetType().GetField("Collisions").GetValue(summary));
            // The second level has no IfcName parameter, so its plan falls back to the level's
            // Name.
            Assert.Equal(new[] { "E01 (2)", "Level 2" }, plans.ConvertAll(p => p.Name));
        }
    }
}
