using System;
using System.IO;
using System.Linq;
using App.GridLabels;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DorteRo.Core.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorteRo.Tools.Tests
{
    /// <summary>
    /// A model with axes 1–4 at x = 0, 20, 40, 60 ft and А–В at y = 0, 20, 40 ft, levels at 0 and
    /// 10 ft, a 0.656 ft basic wall type and a curtain wall type; the settings file lives under a
    /// new temporary application-data folder in each test.
    /// </summary>
    public class GridLabelWriterTests
    {
        private readonly Document _doc = new Document();
        private readonly Level _level1, _level2;
        private readonly WallType _basic, _curtain;

        public GridLabelWriterTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
            DorteRoSettings.Load();

            foreach (var (name, x) in new[] { ("1", 0.0), ("2", 20.0), ("3", 40.0), ("4", 60.0) })
                _doc.Add(new Grid { Name = name, Curve = Line.CreateBound(new XYZ(x, -5, 0), new XYZ(x, 45, 0)) });
            foreach (var (name, y) in new[] { ("А", 0.0), ("Б", 20.0), ("В", 40.0) })
                _doc.Add(new Grid { Name = name, Curve = Line.CreateBound(new XYZ(-5, y, 0), new XYZ(65, y, 0)) });
            _level1 = _doc.Add(new Level { Elevation = 0 });
            _level2 = _doc.Add(new Level { Elevation = 10 });
            _basic = _doc.Add(new WallType { Kind = WallKind.Basic });
            _basic.AddParameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, 0.656);
            _curtain = _doc.Add(new WallType { Kind = WallKind.Curtain });
        }

        private T Add<T>(T element, double x0, double y0, double z0, double x1, double y1, double z1, bool readOnly = false)
            where T : Element
        {
            element.Bounds = new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0), Max = new XYZ(x1, y1, z1) };
            foreach (var name in GridLabelWriter.LabelParameterNames)
                element.AddParameter(name, null, readOnly);
            return _doc.Add(element);
        }

        /// <summary>A wall from level 1 to level 2 along the given box.</summary>
        private Wall AddWall(double x0, double y0, double x1, double y1, WallType? type = null)
        {
            var wall = Add(new Wall { TypeId = (type ?? _basic).Id, LevelId = _level1.Id }, x0, y0, 0, x1, y1, 10);
            wall.AddParameter(BuiltInParameter.WALL_HEIGHT_TYPE, _level2.Id);
            return wall;
        }

        private Element AddColumn(double x0, double y0, double z0, double x1, double y1, double z1, bool readOnly = false) =>
            Add(new Element { Category = new Category(BuiltInCategory.OST_StructuralColumns) }, x0, y0, z0, x1, y1, z1, readOnly);

        private static string?[] Labels(Element element) =>
            GridLabelWriter.LabelParameterNames.Select(name => element.LookupParameter(name)!.AsString()).ToArray();

        private string Fill() => new GridLabelWriter(_doc).BuildSummary(true);

        private string Clear() => new GridLabelWriter(_doc).BuildSummary(false);

        private Result Run(IExternalCommand command)
        {
            var message = string.Empty;
            return command.Execute(new ExternalCommandData(_doc), ref message, new ElementSet());
        }

        [Fact]
        public void FillCommandWritesAxesAndElevations()
        {
            var wall = AddWall(0, -0.328, 40, 0.328);
            var column = AddColumn(19.5, 19.5, 0, 20.5, 20.5, 10);

            Assert.Equal(Result.Succeeded, Run(new FillGridLabelsCommand()));

            Assert.Equal(new[] { "1-3/А", "0.000", "+3.048" }, Labels(wall));
            Assert.Equal(new[] { "2/Б", "0.000", "+3.048" }, Labels(column));
        }

        [Fact]
        public void ClearCommandEmptiesWhatFillWrote()
        {
            var wall = AddWall(0, -0.328, 40, 0.328);
            Run(new FillGridLabelsCommand());

            Assert.Equal(Result.Succeeded, Run(new ClearGridLabelsCommand()));

            Assert.Equal(new[] { "", "", "" }, Labels(wall));
        }

        [Fact]
        public void SavedSettingsReadBackAndReachTheWriter()
        {
            Assert.Contains(DorteRoSettings.Categories(), c => c.Category == BuiltInCategory.OST_Walls);
            Assert.DoesNotContain(DorteRoSettings.Categories(), c => c.Category == BuiltInCategory.OST_Assemblies);

            DorteRoSettings.Current.WallThicknessFactor = 1.25;
            DorteRoSettings.Current.AxisOverhangFactor = 1;
            DorteRoSettings.Current.SelectedCategories = new() { "OST_StructuralColumns" };
            DorteRoSettings.Save();
            DorteRoSettings.Current.WallThicknessFactor = 0;
            DorteRoSettings.Load();

            Assert.Equal(1.25, DorteRoSettings.Current.WallThicknessFactor);
            Assert.Equal(1, DorteRoSettings.Current.AxisOverhangFactor);
            Assert.Equal(BuiltInCategory.OST_StructuralColumns, Assert.Single(DorteRoSettings.Categories()).Category);

            var wall = AddWall(0, -0.328, 40, 0.328);
            var column = AddColumn(19, 0, 0, 39, 1, 10);
            Fill();
            Assert.Null(Labels(wall)[0]);
            // The overhang factor of 1 keeps the inside axis 2 at the start edge; 0.05 would take 1.
            Assert.Equal("2-3/А", Labels(column)[0]);
        }

        [Fact]
        public void AxesFollowLongAndShortSidesAndFactors()
        {
            var alongY = AddWall(59.672, 0, 60.328, 40);
            var between = AddWall(0, 9.672, 20, 10.328);
            var nearAxis = AddWall(0, 0.172, 20, 0.828);
            var pastAxes = AddColumn(20.5, 39.7, 0, 39.5, 40.3, 1);
            var overhang = AddColumn(19, 0, 0, 39, 1, 1);

            Fill();

            Assert.Equal("4/А-В", Labels(alongY)[0]);
            Assert.Equal("1-2/А-Б", Labels(between)[0]);
            Assert.Equal("1-2/А", Labels(nearAxis)[0]);
            Assert.Equal("2-3/В", Labels(pastAxes)[0]);
            Assert.Equal("1-3/А-Б", Labels(overhang)[0]);

            // Both gaps of 9.672 ft now lie within 20 × 0.656 ft, so the nearer axis is taken.
            DorteRoSettings.Current.WallThicknessFactor = 20;
            DorteRoSettings.Save();
            Fill();
            Assert.Equal("1-2/А", Labels(between)[0]);
        }

        [Fact]
        public void ElevationsComeFromWallLevelsOrBoundingBox()
        {
            var offsets = AddWall(0, -0.328, 40, 0.328);
            offsets.AddParameter(BuiltInParameter.WALL_BASE_OFFSET, -1.0);
            offsets.AddParameter(BuiltInParameter.WALL_TOP_OFFSET, 2.0);
            var unconnected = Add(new Wall { TypeId = _basic.Id, LevelId = _level2.Id }, 0, 19.672, 10, 40, 20.328, 22);
            unconnected.AddParameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, 12.0);
            var below = AddColumn(19.5, 19.5, -3, 20.5, 20.5, 0.001);

            Fill();

            Assert.Equal(new[] { "-0.305", "+3.658" }, Labels(offsets)[1..]);
            Assert.Equal(new[] { "+3.048", "+6.706" }, Labels(unconnected)[1..]);
            Assert.Equal(new[] { "-0.914", "0.000" }, Labels(below)[1..]);
        }

        [Fact]
        public void MissingParametersAreReportedOnFillAndSkippedOnClear()
        {
            var bare = _doc.Add(new Element { Category = new Category(BuiltInCategory.OST_StructuralColumns) });
            var noBox = AddColumn(0, 0, 0, 0, 0, 0);
            noBox.Bounds = null;

            var fill = Fill();
            Assert.Contains($"Элемент {bare.Id}: нет параметров у категории «StructuralColumns»", fill);
            Assert.Contains($"Элемент {noBox.Id}: не удалось определить отметки низа и верха", fill);

            Assert.DoesNotContain("Ошибки", Clear());
        }

        [Fact]
        public void ReadOnlyParametersAreReportedAndKept()
        {
            var column = AddColumn(19.5, 19.5, 0, 20.5, 20.5, 10, readOnly: true);

            Assert.Contains($"Элемент {column.Id}: параметры только для чтения", Fill());
            Assert.Contains($"Элемент {column.Id}: параметры только для чтения, очистка невозможна", Clear());
            Assert.Equal(new string?[] { null, null, null }, Labels(column));
        }

        [Fact]
        public void SummaryListsAtMostThirtyErrors()
        {
            for (var i = 0; i < 45; i++)
                _doc.Add(new Element { Category = new Category(BuiltInCategory.OST_StructuralColumns) });

            var lines = Fill().Split('\n');

            Assert.Contains("Ошибки (45):", lines);
            Assert.Equal(30, lines.Count(l => l.StartsWith("Элемент ")));
            Assert.Equal("… и ещё 15 ошибок", lines.Last());
        }

        [Fact]
        public void CurtainWallsAreSkipped()
        {
            var curtain = AddWall(0, 39.9, 20, 40.1, _curtain);
            var wall = AddWall(0, -0.328, 40, 0.328);

            var summary = Fill();

            Assert.Contains("Категория «Стены»: заполнено 1 из 2", summary);
            Assert.DoesNotContain("Ошибки", summary);
            Assert.Null(Labels(curtain)[0]);
            Assert.Equal("1-3/А", Labels(wall)[0]);
        }
    }
}
