/*
 * Checks how bodies described in extra config files are classed: a wormhole, a black hole from a
 * singularity entry, and black holes inferred from body structure. Each case is seen through the
 * type line, the framing mode and the day-side log after the body is focused via search. Cfg
 * writes the text under GameData before Start, and Clean removes that folder. One test can
 * therefore try several configs by quitting and cleaning between them.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace PlanetFocus.Tests
{
    public class SpecialBodyTests : Game
    {
        /// <summary>
        /// Config text nesting a Wormhole block with a target inside the Body named Wormy.
        /// </summary>
        private const string Wormhole = "Kopernicus\n{\n\tBody\n\t{\n\t\tname = Wormy\n\t\tWormhole\n\t\t{\n\t\t\ttarget = Kerbin\n\t\t}\n\t}\n}\n";
        /// <summary>
        /// Abyss, whose second field is '-', heads its own system and carries a desc value; Dark
        /// sits under it.
        /// </summary>
        private const string Abyss = "Abyss - 100000 1e20 0 0 0 desc=A_black_hole\nDark Abyss 300000 1e11 5e9 5e7 0\n";

        /// <summary>
        /// Writes the text to GameData/Special/special.cfg. Clean deletes the Special folder, as
        /// its name is neither PlanetFocus nor Textures.
        /// </summary>
        private static void Cfg(string text)
        {
            string path = Path.Combine(Root, "GameData", "Special", "special.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Types the lowercased name into search and clicks the match, then runs 2 s of frames so
        /// framing and the day-side step have logged before the checks.
        /// </summary>
        private void Focus(string system, string name)
        {
            Start(Stock + system);
            host.ToggleMap();
            host.Click("Rechercher...");
            host.Type(name.ToLowerInvariant());
            host.Click(name);
            host.Frames(2f);
        }

        /// <summary>
        /// Wraps the given blocks in a Body named Abyss, so the three structure cases differ only
        /// in these blocks.
        /// </summary>
        private static string Structure(string signals)
        {
            return "Kopernicus\n{\n\tBody\n\t{\n\t\tname = Abyss\n" + signals + "\t}\n}\n";
        }

        [Fact]
        public void AWormholeFromTheConfigsIsDrawnDescribedAndFramedAsOne()
        {
            Cfg(Wormhole);
            Focus("Wormy Sun 1000 1e9 3e10 1e6 0\n", "Wormy");
            Assert.True(Shows("body_wormhole_18"));
            Assert.True(Shows("Type : Trou de ver"));
            // The wormhole is framed with factor 3.4 and the black hole below with 4.35, so the
            // factor differs by special type.
            Assert.Contains("AUTO_FRAME | Wormy | Mode=SpecialOrVessel | Factor=3.4", Log);
            Assert.Contains("DAY_SIDE_CAMERA_APPLY | Body=Wormy | Applied=False | Reason=UnsupportedBodyType | Type=Wormhole", Log);
        }

        [Fact]
        public void WithoutTheConfigTheWormholeIsAnOrdinaryBody()
        {
            Focus("Wormy Sun 1000 1e9 3e10 1e6 0\n", "Wormy");
            Assert.False(Shows("body_wormhole_18"));
            // Without the file the same body line gets no wormhole icon and is framed by radius
            // like any other body.
            Assert.Contains("AUTO_FRAME | Wormy | Mode=RadiusAdaptive", Log);
        }

        [Fact]
        public void ASingularityWithAnAccretionDiskMakesABlackHoleThatHeadsItsSystem()
        {
            Cfg("Singularity\n{\n\tSingularity_Object\n\t{\n\t\tname = Abyss\n\t\tuseAccretionDisk = true\n\t}\n}\n");
            Focus(Abyss, "Abyss");
            Assert.True(Shows("Type : Trou noir"));
            Assert.Contains("AUTO_FRAME | Abyss | Mode=SpecialOrVessel | Factor=4.35", Log);
            // Clearing the search brings back the grouped list, where Abyss heads its own system.
            // Dark, under it, gets no day-side turn, with NoReliableSource as the reason.
            host.Click("clear_search_18");
            Assert.True(Shows("SYSTÈME ABYSS"));
            host.Click("SYSTÈME ABYSS");
            host.Click("Dark");
            host.Frames(2f);
            Assert.Contains("DAY_SIDE_CAMERA_APPLY | Body=Dark | Applied=False | Reason=NoReliableSource", Log);
        }

        [Fact]
        public void KopernicusTextNeedsTwoStructuralSignalsToMakeABlackHole()
        {
            Cfg(Structure("\t\tHazardousBody\n\t\t{\n\t\t}\n\t\tOrbit\n\t\t{\n\t\t\tmode = OFF\n\t\t}\n"));
            Focus(Abyss, "Abyss");
            Assert.True(Shows("Type : Trou noir"));
            // Quit and Clean between cases remove the host and the Special folder, so each case
            // reads only its own config.
            host.Quit();
            Clean();

            Cfg(Structure("\t\tTemplate\n\t\t{\n\t\t\tname = Sun\n\t\t}\n"));
            Focus(Abyss, "Abyss");
            Assert.False(Shows("Type : Trou noir"));
            host.Quit();
            Clean();

            Cfg(Structure("\t\tHazardousBody\n\t\t{\n\t\t}\n\t\tScaledVersion\n\t\t{\n\t\t\tLight\n\t\t\t{\n\t\t\t}\n\t\t}\n"));
            // The last case also drops desc from the Abyss line.
            Focus(Abyss.Replace(" desc=A_black_hole", ""), "Abyss");
            Assert.False(Shows("Type : Trou noir"));
        }
    }
}
