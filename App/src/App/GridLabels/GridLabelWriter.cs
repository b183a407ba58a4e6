/*
 * Fills or clears three text parameters on model elements with the grid axes an element lies
 * between and its bottom and top elevations in meters. The constructor loads settings and records
 * every straight grid in two sorted coordinate lists, each with a map from coordinate to grid
 * name. Grids running mostly along Y are keyed by X, and all others are keyed by Y. BuildSummary
 * visits each configured category inside one transaction, sends each element to TryFillElement or
 * TryClearElement, and returns counts and error text as a single summary string. Filling uses the
 * element's bounding box, merged across members for assemblies. It takes elevations from wall or
 * family level parameters, or from that box. It then picks axis labels in each direction with the
 * spacing helpers, which share Tolerance and the factors from the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DorteRo.Core.Settings;
using Localization;

namespace App.GridLabels
{
    /// <summary>
    /// Сервис для автоматической простановки текстовых параметров осей,
    /// отметок низа и верха для всех элементов модели.
    /// </summary>
    public class GridLabelWriter
    {
        /// <summary>
        /// Margin used by every coordinate comparison in the spacing helpers. An axis within this
        /// distance of a segment end counts as lying on that end, and it is also added to the
        /// thresholds built from wall thickness and the overhang factor.
        /// </summary>
        private const double Tolerance = 0.0016;

        /// <summary>
        /// Имена текстовых параметров, которые заполняет плагин.
        /// </summary>
        public const string AxesLabelParameter = "М_В_Осях(текст)";
        public const string BottomElevationParameter = "М_Отметка_Низа(текст)";
        public const string TopElevationParameter = "М_Отметка_Верха(текст)";

        /// <summary>
        /// Built from the same three StringTable getters that TryFillElement and TryClearElement
        /// pass to LookupParameter. This array is not read anywhere in this class.
        /// </summary>
        public static readonly string[] LabelParameterNames =
        {
            StringTable.GetString92(),
            StringTable.GetString93(),
            StringTable.GetString94()
        };

        /// <summary>
        /// The model that is queried and changed. Every collector, GetElement call and the
        /// transaction in BuildSummary run against it.
        /// </summary>
        private readonly Document _document;

        /// <summary>
        /// Категории элементов, которые обрабатываются при простановке.
        /// </summary>
        public static List<(string DisplayName, BuiltInCategory Category)> CategoryTargets => DorteRoSettings.Categories();

        public GridLabelWriter(Document document)
        {
            // The document is stored first because CollectGridLines, called below, queries it.
            _document = document;
            // Settings are loaded before the grid scan because categories and factors read later
            // come from them.
            DorteRoSettings.Load();

            // Заполним словарь осей один раз, чтобы запущенный проход не зависел от изменений после начала операции
            CollectGridLines();
        }

        /// <summary>
        /// X coordinates of grids that run mostly along Y, sorted ascending once collection ends.
        /// Each value is a key in _verticalAxisLabels, so indexing that map with any value from
        /// this list cannot fail.
        /// </summary>
        private readonly List<double> _verticalAxisCoords = new List<double>();

        /// <summary>
        /// Maps each exact X coordinate to a grid name. When two grids share the same exact X, only
        /// the first one met keeps its name.
        /// </summary>
        private readonly Dictionary<double, string> _verticalAxisLabels =
            new Dictionary<double, string>();

        /// <summary>
        /// Y coordinates of the remaining straight grids. They are kept in step with
        /// _horizontalAxisLabels in the same way as the vertical pair.
        /// </summary>
        private readonly List<double> _horizontalAxisCoords = new List<double>();

        private readonly Dictionary<double, string> _horizontalAxisLabels =
            new Dictionary<double, string>();

        /// <summary>
        /// Считывает все оси из модели и сохраняет их координаты вместе с именами.
        /// </summary>
        private void CollectGridLines()
        {
            // Collects only grid instances. Grids whose curve is not a Line, such as arcs, are
            // skipped below and never take part in labeling.
            var grids = new FilteredElementCollector(_document)
                .OfCategory(BuiltInCategory.OST_Grids)
                .WhereElementIsNotElementType()
                .Cast<Grid>();

            foreach (var grid in grids)
            {
                if (grid.Curve is not Line line)
                {
                    continue;
                }

                var direction = line.Direction;
                var origin = line.Origin;
                var name = grid.Name;

                // A grid counts as vertical when its direction changes Y more than X. For example,
                // direction (0.1, 0.99) is vertical and is keyed by its origin's X. A grid at
                // exactly 45 degrees fails the strict test and is treated as horizontal.
                if (Math.Abs(direction.Y) > Math.Abs(direction.X))
                {
                    // Вертикальная ось
                    if (!_verticalAxisLabels.ContainsKey(origin.X))
                    {
                        _verticalAxisCoords.Add(origin.X);
                        _verticalAxisLabels[origin.X] = name;
                    }
                }
                else
                {
                    // Горизонтальная ось
                    if (!_horizontalAxisLabels.ContainsKey(origin.Y))
                    {
                        _horizontalAxisCoords.Add(origin.Y);
                        _horizontalAxisLabels[origin.Y] = name;
                    }
                }
            }

            // Both lists are sorted once here, after all grids have been added. The maps are not
            // ordered, so the lists carry the ascending order.
            _verticalAxisCoords.Sort();
            _horizontalAxisCoords.Sort();
        }

        /// <summary>
        /// Проставляет (или очищает) параметры всем элементам модели и возвращает сводку.
        /// </summary>
        public string BuildSummary(bool fill)
        {
            // The fill flag picks the heading and the action word used in every per-category line
            // and in the total line below.
            var message = fill
                ? StringTable.GetString77()
                : StringTable.GetString76();
            var label = fill
                ? StringTable.GetString79()
                : StringTable.GetString78();

            var results = new List<string> { message };

            // Перебираем все введённые категории элементов
            var errorReports = new List<string>();
            var totalTagged = 0;

            // A single transaction covers every category, so all changes are committed together at
            // the end. Exceptions thrown outside the per-element Set calls leave BuildSummary
            // before Commit is reached.
            using var transaction = new Transaction(_document, fill
                ? StringTable.GetString81()
                : StringTable.GetString80());

            transaction.Start();

            foreach (var (displayName, category) in CategoryTargets)
            {
                // Elements are collected fresh for each category. The count in the summary line is
                // every instance found, including those skipped as curtain walls or for missing
                // parameters.
                var elements = new FilteredElementCollector(_document)
                    .OfCategory(category)
                    .WhereElementIsNotElementType()
                    .ToElements();

                var taggedCount = 0;

                foreach (var element in elements)
                {
                    // The flag selects between filling values and clearing them; both share the
                    // same skip and error rules for curtain walls and read-only parameters.
                    var success = fill
                        ? TryFillElement(element, errorReports)
                        : TryClearElement(element, errorReports);

                    if (success)
                    {
                        taggedCount++;
                    }
                }

                totalTagged += taggedCount;

                // One line per category giving how many elements were handled successfully out of
                // all elements collected in that category.
                results.Add($"{StringTable.GetString82()}{displayName}{StringTable.GetString83()}{label}{StringTable.GetString84()}{taggedCount}{StringTable.GetString85()}{elements.Count}");
            }

            transaction.Commit();

            // Total of successful elements across all categories, shown next to the upper-cased
            // action word.
            results.Add($"{StringTable.GetString86()}{label.ToUpper()}{StringTable.GetString87()}{totalTagged}");

            // В сводку попадают не более 30 сообщений об ошибках
            if (errorReports.Count > 0)
            {
                // The full error count is reported first. At most 30 messages are then listed, and
                // the rest are only counted; for example, 45 errors list 30 messages and report 15
                // more.
                results.Add($"{StringTable.GetString88()}{errorReports.Count}{StringTable.GetString89()}");
                results.AddRange(errorReports.Take(30));

                if (errorReports.Count > 30)
                {
                    results.Add($"{StringTable.GetString90()}{errorReports.Count - 30}{StringTable.GetString91()}");
                }
            }

            // The lines are joined with the separator returned by StringTable.GetString70.
            return string.Join(StringTable.GetString70(), results);
        }

        /// <summary>
        /// Очищает параметры одного элемента.
        /// </summary>
        private bool TryClearElement(Element element, List<string> errors)
        {
            // Curtain walls, and walls whose type does not resolve to a WallType, are skipped
            // without any error entry.
            if (IsCurtainWall(element))
            {
                return false;
            }

            var axisParam = element.LookupParameter(StringTable.GetString92());
            var bottomParam = element.LookupParameter(StringTable.GetString93());
            var topParam = element.LookupParameter(StringTable.GetString94());

            // When clearing, an element that lacks any of the three parameters is skipped silently
            // and not counted. Filling reports the same case as an error.
            if (axisParam == null || bottomParam == null || topParam == null)
            {
                return false;
            }

            // All three parameters must be writable. If even one is read-only, none of them is
            // changed.
            if (axisParam.IsReadOnly || bottomParam.IsReadOnly || topParam.IsReadOnly)
            {
                errors.Add($"{StringTable.GetString95()}{element.Id}{StringTable.GetString96()}");
                return false;
            }

            // Each parameter is set to an empty string. If a later Set throws, the earlier ones
            // stay cleared inside the open transaction, and the element is reported but not
            // counted.
            try
            {
                axisParam.Set(string.Empty);
                bottomParam.Set(string.Empty);
                topParam.Set(string.Empty);
                return true;
            }
            catch (Exception ex)
            {
                errors.Add($"{StringTable.GetString95()}{element.Id}{StringTable.GetString97()}{ex.Message}{StringTable.GetString98()}");
                return false;
            }
        }

        /// <summary>
        /// Проставляет параметры одного элемента.
        /// </summary>
        private bool TryFillElement(Element element, List<string> errors)
        {
            // Applies the same curtain-wall skip as clearing, so these walls are neither counted
            // nor reported.
            if (IsCurtainWall(element))
            {
                return false;
            }

            var axisParam = element.LookupParameter(StringTable.GetString92());
            var bottomParam = element.LookupParameter(StringTable.GetString93());
            var topParam = element.LookupParameter(StringTable.GetString94());

            // Unlike clearing, a missing parameter here is reported, together with the element's
            // category name when it has one.
            if (axisParam == null || bottomParam == null || topParam == null)
            {
                errors.Add($"{StringTable.GetString95()}{element.Id}{StringTable.GetString99()}{element.Category?.Name}{StringTable.GetString100()}");
                return false;
            }

            if (axisParam.IsReadOnly || bottomParam.IsReadOnly || topParam.IsReadOnly)
            {
                errors.Add($"{StringTable.GetString95()}{element.Id}{StringTable.GetString101()}");
                return false;
            }

            // Определяем границы элемента для расчёта: для сборок используем объединённый bounding box всех членов
            BoundingBoxXYZ? bbox = element is AssemblyInstance assembly
                ? TryGetAssemblyBounds(assembly)
                : element.get_BoundingBox(null);
            // Elevations come from wall or family parameters, or else from the box chosen above.
            // For an assembly, that means the merged box of its members.
            var (bottomZ, topZ) = TryGetElementVerticalOffsets(element, bbox);

            // Without both elevations, no parameter is written and the element is reported.
            if (!bottomZ.HasValue || !topZ.HasValue)
            {
                errors.Add($"{StringTable.GetString95()}{element.Id}{StringTable.GetString102()}");
                return false;
            }

            // Fallback axis text, used when there is no bounding box or neither direction yields a
            // label. It is the same string that JoinSpacings places between two labels.
            var axisValue = StringTable.GetString103();

            if (bbox != null)
            {
                // Min and Max are taken per coordinate, so the segments below run from low to high
                // whatever the order of the box corners.
                var xMin = Math.Min(bbox.Min.X, bbox.Max.X);
                var xMax = Math.Max(bbox.Min.X, bbox.Max.X);
                var yMin = Math.Min(bbox.Min.Y, bbox.Max.Y);
                var yMax = Math.Max(bbox.Min.Y, bbox.Max.Y);

                // Для стен толщину берём из типа.
                double wallThickness = 0;
                string fromXSpacings, fromYSpacings;
                if (element is Wall wall)
                {
                    var wallType = _document.GetElement(wall.GetTypeId()) as WallType;
                    // The type parameter named by StringTable.GetString104 is tried first, then
                    // the built-in width parameter. If the chosen parameter has no value,
                    // thickness is 0.
                    var thicknessParam =
                        wallType?.LookupParameter(StringTable.GetString104())
                        ?? wallType?.get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM);
                    wallThickness = thicknessParam != null && thicknessParam.HasValue
                        ? thicknessParam.AsDouble()
                        : 0;

                    // Вдоль длинной стороны берём диапазон осей, вдоль короткой — одну ось или пару соседних.
                    if (xMax - xMin >= yMax - yMin)
                    {
                        fromXSpacings = DetermineSpacingLabels(xMin, xMax, _verticalAxisCoords, _verticalAxisLabels, wallThickness, isVertical: true);
                        fromYSpacings = DetermineSpacingLabelsInRange(yMin, yMax, _horizontalAxisCoords, _horizontalAxisLabels, wallThickness, isVertical: false);
                    }
                    else
                    {
                        fromXSpacings = DetermineSpacingLabelsInRange(xMin, xMax, _verticalAxisCoords, _verticalAxisLabels, wallThickness, isVertical: true);
                        fromYSpacings = DetermineSpacingLabels(yMin, yMax, _horizontalAxisCoords, _horizontalAxisLabels, wallThickness, isVertical: false);
                    }
                }
                else
                {
                    // Elements other than walls get a range lookup in both directions.
                    fromXSpacings = DetermineSpacingLabels(xMin, xMax, _verticalAxisCoords, _verticalAxisLabels, wallThickness, isVertical: true);
                    fromYSpacings = DetermineSpacingLabels(yMin, yMax, _horizontalAxisCoords, _horizontalAxisLabels, wallThickness, isVertical: false);
                }

                // When both directions have labels, they are joined with the
                // StringTable.GetString105 separator. Otherwise the non-empty one is used alone,
                // and the fallback text is used when both are empty.
                if (!string.IsNullOrEmpty(fromXSpacings) && !string.IsNullOrEmpty(fromYSpacings))
                {
                    axisValue = fromXSpacings + StringTable.GetString105() + fromYSpacings;
                }
                else
                {
                    axisValue = !string.IsNullOrEmpty(fromXSpacings)
                        ? fromXSpacings
                        : !string.IsNullOrEmpty(fromYSpacings) ? fromYSpacings : StringTable.GetString103();
                }
            }

            // If one Set throws, the parameters already set stay changed within the transaction,
            // the element is reported, and it is not counted.
            try
            {
                axisParam.Set(axisValue);
                bottomParam.Set(FormatElevation(bottomZ.Value));
                topParam.Set(FormatElevation(topZ.Value));
                return true;
            }
            catch (Exception ex)
            {
                errors.Add($"{StringTable.GetString95()}{element.Id}{StringTable.GetString106()}{ex.Message}{StringTable.GetString98()}");
                return false;
            }
        }

        /// <summary>
        /// Витражи и стены без типа не получают параметры.
        /// </summary>
        private bool IsCurtainWall(Element element)
        {
            if (element is Wall wall)
            {
                // A wall whose type is missing or is not a WallType is treated the same as a
                // curtain wall, so both fill and clear skip it.
                var wallType = _document.GetElement(wall.GetTypeId()) as WallType;
                return wallType == null || wallType.Kind == WallKind.Curtain;
            }

            return false;
        }

        /// <summary>
        /// Форматирует значение высоты в метрах (с префиксом для отметок выше нуля).
        /// </summary>
        private string FormatElevation(double feetValue)
        {
            // The input is a length in feet, multiplied by 0.3048 to get meters.
            var metersValue = feetValue * 0.3048;

            // Magnitudes under 0.0005 m become exactly 0. A tiny positive value such as 0.0001 m
            // therefore does not receive the positive prefix below.
            if (Math.Abs(metersValue) < 0.0005)
            {
                metersValue = 0;
            }

            var formatted = metersValue.ToString(StringTable.GetString107(), System.Globalization.CultureInfo.InvariantCulture);

            // Only values strictly above zero get the StringTable.GetString108 prefix. Zero and
            // negative values are shown as formatted.
            return metersValue > 0 ? StringTable.GetString108() + formatted : formatted;
        }

        /// <summary>
        /// Объединённый bounding box всех членов сборки.
        /// </summary>
        private BoundingBoxXYZ? TryGetAssemblyBounds(AssemblyInstance assembly)
        {
            var memberIds = assembly.GetMemberIds();

            // Returns null when the assembly has no members, so TryFillElement leaves the default
            // axis text and the elevations fall back to family parameters.
            if (memberIds == null || memberIds.Count == 0)
            {
                return null;
            }

            // The infinite starting values let the first member's box set every bound. The found
            // flag keeps these infinities from being returned when no member has a box.
            var minX = double.PositiveInfinity;
            var minY = double.PositiveInfinity;
            var minZ = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var maxY = double.NegativeInfinity;
            var maxZ = double.NegativeInfinity;
            var found = false;

            foreach (var memberId in memberIds)
            {
                var member = _document.GetElement(memberId);
                var memberBox = member?.get_BoundingBox(null);
                if (memberBox == null)
                {
                    continue;
                }

                found = true;
                // Each corner coordinate is compared with both Min and Max of the member box, so
                // the merged box does not depend on corner order.
                minX = Math.Min(minX, Math.Min(memberBox.Min.X, memberBox.Max.X));
                minY = Math.Min(minY, Math.Min(memberBox.Min.Y, memberBox.Max.Y));
                minZ = Math.Min(minZ, Math.Min(memberBox.Min.Z, memberBox.Max.Z));
                maxX = Math.Max(maxX, Math.Max(memberBox.Min.X, memberBox.Max.X));
                maxY = Math.Max(maxY, Math.Max(memberBox.Min.Y, memberBox.Max.Y));
                maxZ = Math.Max(maxZ, Math.Max(memberBox.Min.Z, memberBox.Max.Z));
            }

            if (!found)
            {
                return null;
            }

            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, maxZ)
            };
        }

        /// <summary>
        /// Возвращает отметку низа и верха элемента.
        /// Для стен — уровень основания со смещением и верхняя зависимость со смещением (или неприсоединённая высота),
        /// для остальных элементов — bounding box, а без него — уровни семейства со смещениями.
        /// </summary>
        private (double? BottomZ, double? TopZ) TryGetElementVerticalOffsets(Element element, BoundingBoxXYZ? bbox)
        {
            // Walls take their elevations from their own parameters and skip the bounding box. A
            // wall whose LevelId does not resolve to a Level falls through to the box instead.
            if (element is Wall wall && wall.LevelId != ElementId.InvalidElementId)
            {
                if (_document.GetElement(wall.LevelId) is Level baseLevel)
                {
                    var baseOffset =
                        wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble()
                        ?? 0;

                    // Example: a base level at 10 with a base offset of 1 gives a bottom of 11.
                    var bottomZ = baseLevel.Elevation + baseOffset;

                    var topConstraintId =
                        wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId()
                        ?? ElementId.InvalidElementId;
                    var topOffset =
                        wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble()
                        ?? 0;

                    // When the top constraint is a level, the top is that level's elevation plus
                    // the top offset. For example, a level at 20 with an offset of -0.5 gives
                    // 19.5.
                    if (topConstraintId != ElementId.InvalidElementId &&
                        _document.GetElement(topConstraintId) is Level topLevel)
                    {
                        return (bottomZ, topLevel.Elevation + topOffset);
                    }

                    // For an unconstrained top, the wall height is added to the bottom. Continuing
                    // the example, a height of 12 gives a top of 23. A missing height parameter
                    // makes the top equal the bottom.
                    var height =
                        wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble()
                        ?? 0;

                    return (bottomZ, bottomZ + height);
                }
            }

            if (bbox != null)
            {
                // For elements other than walls, the vertical extent of the box is used directly.
                return (bbox.Min.Z, bbox.Max.Z);
            }

            var topParam =
                element.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
            var bottomParam =
                element.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);

            var topLevelId =
                element.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.AsElementId()
                ?? ElementId.InvalidElementId;
            var baseLevelId =
                element.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.AsElementId()
                ?? ElementId.InvalidElementId;

            // The offsets are relative to the family's levels, so the levels' elevations are added.
            if (topParam != null && bottomParam != null &&
                topParam.HasValue && bottomParam.HasValue &&
                _document.GetElement(topLevelId) is Level topFamilyLevel &&
                _document.GetElement(baseLevelId) is Level baseFamilyLevel)
            {
                return (baseFamilyLevel.Elevation + bottomParam.AsDouble(),
                    topFamilyLevel.Elevation + topParam.AsDouble());
            }

            // No box and incomplete family level data leave both values null, which TryFillElement
            // reports as an error.
            return (null, null);
        }

        /// <summary>
        /// Объединяет две подписи осей в диапазон. Одинаковые подписи дают одну (8-8 превращается в 8),
        /// для числовых подписей вертикальных осей меньший номер ставится первым.
        /// </summary>
        private string JoinSpacings(string first, string second, bool isVertical)
        {
            // Combines two labels into a range joined by StringTable.GetString103. Identical
            // labels collapse to one; for example, "8" and "8" give "8".
            if (!string.IsNullOrEmpty(first) && !string.IsNullOrEmpty(second))
            {
                if (first == second)
                {
                    return first;
                }

                // Only vertical axes whose labels both parse as integers are reordered. For
                // example, "12" and "3" give "3" then the separator then "12". Horizontal or
                // non-numeric labels keep the order they were passed in.
                if (isVertical && int.TryParse(first, out var firstNumber) &&
                    int.TryParse(second, out var secondNumber) &&
                    firstNumber > secondNumber)
                {
                    return second + StringTable.GetString103() + first;
                }

                return first + StringTable.GetString103() + second;
            }

            // When only one label is present, that label is returned. When both are empty, the
            // result is an empty string.
            if (string.IsNullOrEmpty(first))
            {
                return string.IsNullOrEmpty(second) ? string.Empty : second;
            }

            return first;
        }

        /// <summary>
        /// Подписи осей у краёв отрезка, когда внутри отрезка осей нет.
        /// </summary>
        private string DetermineEdgeSpacingLabels(
            double startCoord,
            double endCoord,
            List<double> axisCoords,
            Dictionary<double, string> labels,
            bool isVertical)
        {
            // With no axes in this direction, the result is empty and contributes nothing to the
            // combined axis text.
            if (axisCoords.Count == 0)
            {
                return string.Empty;
            }

            // An axis within Tolerance of an end takes priority for that end. Otherwise the start
            // uses the nearest axis below the segment and the end uses the nearest axis above it.
            var nearStart = axisCoords
                .Where(axis => Math.Abs(axis - startCoord) <= Tolerance)
                .ToList();
            var nearEnd = axisCoords
                .Where(axis => Math.Abs(axis - endCoord) <= Tolerance)
                .ToList();
            var below = axisCoords
                .Where(axis => axis < startCoord - Tolerance)
                .ToList();
            var above = axisCoords
                .Where(axis => axis > endCoord + Tolerance)
                .ToList();

            // Example: with axes at 0 and 20 and a segment from 5 to 15, the start takes the label
            // at 0 and the end takes the label at 20, and the two are joined as a range.
            var startLabel = nearStart.Count > 0
                ? labels[nearStart[0]]
                : below.Count > 0 ? labels[below.Max()] : string.Empty;
            var endLabel = nearEnd.Count > 0
                ? labels[nearEnd[0]]
                : above.Count > 0 ? labels[above.Min()] : string.Empty;

            if (!string.IsNullOrEmpty(startLabel) && !string.IsNullOrEmpty(endLabel))
            {
                return JoinSpacings(startLabel, endLabel, isVertical);
            }

            // When only one side has an axis, for example a segment beyond the last grid, that
            // single label is returned.
            return string.IsNullOrEmpty(startLabel) ? endLabel : startLabel;
        }

        /// <summary>
        /// Одна ось или пара соседних осей для отрезка вдоль короткой стороны элемента.
        /// </summary>
        private string DetermineSpacingLabelsInRange(
            double startCoord,
            double endCoord,
            List<double> axisCoords,
            Dictionary<double, string> labels,
            double wallThickness,
            bool isVertical)
        {
            if (axisCoords.Count == 0)
            {
                return string.Empty;
            }

            // Overlapping axes are ranked by distance from the segment midpoint, so a wall
            // crossing two close axes gets the one nearest its center line.
            var mid = 0.5 * (startCoord + endCoord);
            var overlaps = axisCoords
                .Where(axis => startCoord - Tolerance <= axis && axis <= endCoord + Tolerance)
                .ToList();

            if (overlaps.Count > 0)
            {
                var nearest = overlaps.OrderBy(axis => Math.Abs(axis - mid)).First();
                return labels[nearest];
            }

            var below = axisCoords
                .Where(axis => axis < startCoord - Tolerance)
                .ToList();
            var above = axisCoords
                .Where(axis => axis > endCoord + Tolerance)
                .ToList();

            // The segment lies outside all axes here, so the label of the nearest axis on the one
            // side that has axes is returned.
            if (below.Count == 0 && above.Count > 0)
            {
                return labels[above.Min()];
            }

            if (above.Count == 0 && below.Count > 0)
            {
                return labels[below.Max()];
            }

            // Neither list is empty at this point. With no overlaps, every axis is either below or
            // above the segment, and both one-sided cases have returned.
            var lhs = below.Max();
            var rhs = above.Min();
            var startGap = startCoord - lhs;
            var endGap = rhs - endCoord;

            var wallThicknessFactor = DorteRoSettings.Current.WallThicknessFactor;
            // The gap threshold grows with wall thickness scaled by the settings factor. For
            // elements other than walls, thickness is 0 and the threshold is Tolerance alone.
            var threshold = wallThicknessFactor * wallThickness + Tolerance;

            // Example: axes at 0 and 20, a wall from 9.5 to 10.5 with thickness 1, and a factor of
            // 3 give a threshold of 3.0016. Both gaps are 9.5, so the result is the pair of
            // labels. A wall from 0.5 to 1.5 instead has a start gap of 0.5, so it takes the label
            // at 0.
            if (startGap > threshold && endGap > threshold)
            {
                return JoinSpacings(labels[lhs], labels[rhs], isVertical);
            }

            // When either gap is within the threshold, pick the nearer axis
            return startGap <= endGap ? labels[lhs] : labels[rhs];
        }

        /// <summary>
        /// Диапазон осей вдоль длинной стороны элемента.
        /// </summary>
        private string DetermineSpacingLabels(
            double startCoord,
            double endCoord,
            List<double> axisCoords,
            Dictionary<double, string> labels,
            double wallThickness,
            bool isVertical)
        {
            if (axisCoords.Count == 0)
            {
                return string.Empty;
            }

            // Axes within the segment, widened by Tolerance at both ends, are the candidates for
            // each end of the range.
            var inside = axisCoords
                .Where(axis => startCoord - Tolerance <= axis && axis <= endCoord + Tolerance)
                .ToList();

            // With no axis inside, the segment lies between grids or beyond them, and the
            // surrounding axes are used instead.
            if (inside.Count == 0)
            {
                return DetermineEdgeSpacingLabels(startCoord, endCoord, axisCoords, labels, isVertical);
            }

            // Each end is chosen on its own, and the two results are passed to JoinSpacings. If
            // both ends pick the same axis, the range collapses to a single label.
            var first = DetermineEdgeLabel(startCoord, true, inside, axisCoords, labels, wallThickness);
            var last = DetermineEdgeLabel(endCoord, false, inside, axisCoords, labels, wallThickness);

            return JoinSpacings(first, last, isVertical);
        }

        /// <summary>
        /// Выбирает ось для края отрезка: ближайшую внутреннюю или, если она далеко, ближайшую внешнюю.
        /// </summary>
        private string DetermineEdgeLabel(
            double anchor,
            bool isStart,
            List<double> candidates,
            List<double> axisCoords,
            Dictionary<double, string> labels,
            double wallThickness)
        {
            // An axis lying on the end itself wins at once. This is checked across all axes, not
            // only the inside candidates.
            var onAnchor = axisCoords
                .Where(axis => Math.Abs(axis - anchor) <= Tolerance)
                .ToList();

            if (onAnchor.Count > 0)
            {
                return labels[onAnchor[0]];
            }

            // Nearest candidate axis to this end. Candidates come from the inside list, which the
            // caller has checked is non-empty, so First does not throw.
            var nearest = candidates.OrderBy(axis => Math.Abs(axis - anchor)).First();
            var nearestDistance = Math.Abs(anchor - nearest);

            // For walls, an inside axis no farther than the wall thickness from the end is taken
            // directly, without looking outside.
            if (wallThickness > 0 && nearestDistance <= wallThickness + Tolerance)
            {
                return labels[nearest];
            }

            // Outer axes are searched only beyond this end: below the start, or above the end.
            var outside = isStart
                ? axisCoords.Where(axis => axis < anchor - Tolerance).ToList()
                : axisCoords.Where(axis => axis > anchor + Tolerance).ToList();

            // With nothing beyond this end, the inside axis is the only choice.
            if (outside.Count == 0)
            {
                return labels[nearest];
            }

            var outer = isStart ? outside.Max() : outside.Min();
            var outerDistance = Math.Abs(outer - anchor);
            var overhangFactor = DorteRoSettings.Current.AxisOverhangFactor;

            // The inside axis is kept unless it is farther than the outer axis distance times the
            // overhang factor. Example: axes at 0, 20 and 40, a segment from 3 to 37, and a factor
            // of 2. For the start, the inside axis is 17 away and the outer axis is 3 away, and 17
            // exceeds 6, so the label at 0 is returned.
            return nearestDistance <= outerDistance * overhangFactor + Tolerance
                ? labels[nearest]
                : labels[outer];
        }
    }
}
