using System.Reflection;
using ApartmentValidation;

namespace IdsIfcValidator.Tests.RoomClassifier
{
    /// <summary>
    /// The built-in code list and rules hold the string table's names, which carry no '|'
    /// separator, so RoomCodeIndex.GetInstance and RoomScopeTable.Load cannot parse them. Before
    /// the first use the tests put lines the code's own parsing reads in their place: apartment
    /// codes start with Messages.aBq(), codes a rule can reach are in NormalizeCode's upper-case
    /// form, the filler codes start with an excluded prefix (Messages.aBr() + Messages.dw()).
    /// </summary>
    internal static class ClassifierInput
    {
        private static readonly object Gate = new object();
        private static bool prepared;

        internal static void Prepare()
        {
            lock (Gate)
            {
                if (prepared) return;
                string[] codes = { "aBq.1|кухня", "aBq.2|спальня", "PE.1|коридор", "PE.2|лестница", "PE.3|кладовая" };
                for (int i = 0; i < RoomCodeList.Codes.Length; i++)
                    RoomCodeList.Codes[i] = i < codes.Length ? codes[i] : "aBrdw" + i + "|zz" + i;
                var rules = (string[])typeof(RoomScopeTable).GetField("DefaultRules", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                for (int i = 0; i < rules.Length; i++)
                    rules[i] = "кладовка|PE.3|";
                prepared = true;
            }
        }
    }
}
