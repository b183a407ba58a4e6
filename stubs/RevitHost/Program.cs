// Stand-in for Revit as the add-in's host, doing Revit's part and no more: it opens a model file
// into a stand-in Document, reads the add-in manifests beside it, loads the assembly they name and
// runs the commands given (by Text or class name), in order, with that model as the active
// document. At the end it prints each element's id, category and text parameters.
// Usage: RevitHost MODEL.json COMMAND...
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

// Builds one Document from the model JSON (property names matched without regard to case, enums
// read as strings), and every command gets that same Document, so each sees the changes made by
// those before it. A name matches a Command manifest by its Text, by its full class name, or by a
// class name that ends with a dot and the name; the first match wins. An unknown name ends the run
// with exit code 1. A command that throws only prints its failure, and the run goes on. Elements
// with no parameters are left out of the final listing.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: RevitHost MODEL.json COMMAND...");
    return 1;
}

var document = OpenModel(args[0]);
var addIns = Directory.GetFiles(AppContext.BaseDirectory, "*.addin")
    .SelectMany(file => XDocument.Load(file).Root!.Elements("AddIn"))
    .Where(addIn => (string?)addIn.Attribute("Type") == "Command")
    .ToList();

foreach (var name in args.Skip(1))
{
    var addIn = addIns.FirstOrDefault(a =>
        (string?)a.Element("Text") == name ||
        (string?)a.Element("FullClassName") == name ||
        ((string?)a.Element("FullClassName"))?.EndsWith("." + name) == true);
    if (addIn == null)
    {
        Console.Error.WriteLine($"No command '{name}' in the add-in manifests");
        return 1;
    }

    Console.WriteLine($"> {addIn.Element("Text")?.Value}");
    try
    {
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, addIn.Element("Assembly")!.Value));
        var command = (IExternalCommand)assembly.CreateInstance(addIn.Element("FullClassName")!.Value)!;
        var message = string.Empty;
        var result = command.Execute(new ExternalCommandData(document), ref message, new ElementSet());
        Console.WriteLine($"{result} {message}".TrimEnd());
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Failed: {ex.GetType().Name}: {ex.Message}");
    }
}

Console.WriteLine("== Elements ==");
foreach (var element in document.Elements.Where(e => e.Parameters.Any()))
{
    var values = element.Parameters.Select(p => $"{p.Name} = {p.AsString()}");
    Console.WriteLine($"{element.Id} {element.Category?.Name}: {string.Join("; ", values)}");
}
return 0;

static Document OpenModel(string path)
{
    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
    var model = JsonSerializer.Deserialize<Model>(File.ReadAllText(path), options)!;
    var document = new Document();
    static XYZ Point(double[] p) => new XYZ(p[0], p[1], p.Length > 2 ? p[2] : 0);

    foreach (var level in model.Levels ?? new())
        document.Add(new Level { Id = new ElementId(level.Id), Name = level.Name, Elevation = level.Elevation });
    foreach (var grid in model.Grids ?? new())
        document.Add(new Grid { Name = grid.Name, Curve = Line.CreateBound(Point(grid.Start), Point(grid.End)) });
    foreach (var type in model.WallTypes ?? new())
        document.Add(new WallType { Id = new ElementId(type.Id), Name = type.Name, Kind = type.Kind })
            .AddParameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, type.Thickness);

    foreach (var data in model.Elements ?? new())
    {
        Element element = data.Category switch
        {
            BuiltInCategory.OST_Walls => new Wall(),
            BuiltInCategory.OST_Assemblies => new AssemblyInstance(),
            _ => new Element { Category = new Category(data.Category) }
        };
        element.Id = new ElementId(data.Id);
        if (data.Min != null && data.Max != null)
            element.Bounds = new BoundingBoxXYZ { Min = Point(data.Min), Max = Point(data.Max) };
        foreach (var name in data.Parameters ?? new())
            element.AddParameter(name, null, data.ReadOnly?.Contains(name) == true);
        if (data.Type.HasValue) element.TypeId = new ElementId(data.Type.Value);
        if (data.Level.HasValue) element.LevelId = new ElementId(data.Level.Value);
        if (data.BaseOffset.HasValue) element.AddParameter(BuiltInParameter.WALL_BASE_OFFSET, data.BaseOffset.Value);
        if (data.TopLevel.HasValue) element.AddParameter(BuiltInParameter.WALL_HEIGHT_TYPE, new ElementId(data.TopLevel.Value));
        if (data.TopOffset.HasValue) element.AddParameter(BuiltInParameter.WALL_TOP_OFFSET, data.TopOffset.Value);
        if (data.Height.HasValue) element.AddParameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, data.Height.Value);
        if (element is AssemblyInstance assembly)
            assembly.MemberIds.AddRange((data.Members ?? new()).Select(id => new ElementId(id)));
        document.Add(element);
    }
    return document;
}

/// <summary>A model file: lengths in feet, Revit's internal unit; points as [x, y, z].</summary>
record Model(List<LevelData>? Levels, List<GridData>? Grids, List<WallTypeData>? WallTypes, List<ElementData>? Elements);
record LevelData(long Id, string Name, double Elevation);
record GridData(string Name, double[] Start, double[] End);
record WallTypeData(long Id, string Name, WallKind Kind, double Thickness);
record ElementData(long Id, BuiltInCategory Category, double[]? Min, double[]? Max, List<string>? Parameters,
    List<string>? ReadOnly, long? Type, long? Level, double? BaseOffset, long? TopLevel, double? TopOffset,
    double? Height, List<long>? Members);
