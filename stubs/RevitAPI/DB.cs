// Stand-in for the Revit API's Autodesk.Revit.DB members that the add-in calls, with what a host or
// a test needs to put a model together. Revit is not rebuilt: the model lives in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        OST_Grids,
        OST_Levels,
        OST_Walls,
        OST_Columns,
        OST_StructuralColumns,
        OST_StructuralFraming,
        OST_Floors,
        OST_StructuralFoundation,
        OST_Assemblies,
        OST_GenericModel
    }

    public enum BuiltInParameter
    {
        WALL_ATTR_WIDTH_PARAM,
        WALL_BASE_OFFSET,
        WALL_HEIGHT_TYPE,
        WALL_TOP_OFFSET,
        WALL_USER_HEIGHT_PARAM,
        FAMILY_BASE_LEVEL_PARAM,
        FAMILY_BASE_LEVEL_OFFSET_PARAM,
        FAMILY_TOP_LEVEL_PARAM,
        FAMILY_TOP_LEVEL_OFFSET_PARAM
    }

    public enum WallKind
    {
        Basic,
        Curtain
    }

    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(long value) => Value = value;

        public long Value { get; }

        public bool Equals(ElementId? other) => other is not null && other.Value == Value;
        public override bool Equals(object? obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
    }

    public class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();
        private long _nextId = 1;

        /// <summary>True while a transaction is open; parameters refuse changes otherwise.</summary>
        public bool IsModifiable { get; internal set; }

        public IEnumerable<Element> Elements => _elements.Values;

        /// <summary>Adds an element to the model, giving it the next free id unless it has one.</summary>
        public T Add<T>(T element) where T : Element
        {
            if (element.Id == ElementId.InvalidElementId)
            {
                while (_elements.ContainsKey(new ElementId(_nextId))) _nextId++;
                element.Id = new ElementId(_nextId);
            }
            element.Document = this;
            _elements.Add(element.Id, element);
            return element;
        }

        public Element? GetElement(ElementId id) => _elements.TryGetValue(id, out var element) ? element : null;
    }

    public class Transaction : IDisposable
    {
        private readonly Document _document;

        public Transaction(Document document, string name) => _document = document;

        public void Start() => _document.IsModifiable = true;

        public void Commit() => _document.IsModifiable = false;

        public void Dispose() => _document.IsModifiable = false;
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document) => _elements = document.Elements;

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            _elements = _elements.Where(e => e.Category?.BuiltInCategory == category);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _elements = _elements.Where(e => e is not ElementType);
            return this;
        }

        public IList<Element> ToElements() => _elements.ToList();

        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Category
    {
        public Category(BuiltInCategory builtInCategory, string? name = null)
        {
            BuiltInCategory = builtInCategory;
            Name = name ?? builtInCategory.ToString().Substring(4);
        }

        public BuiltInCategory BuiltInCategory { get; }
        public string Name { get; }
    }

    public class Element
    {
        private readonly Dictionary<string, Parameter> _named = new Dictionary<string, Parameter>();
        private readonly Dictionary<BuiltInParameter, Parameter> _builtIn = new Dictionary<BuiltInParameter, Parameter>();

        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public Document? Document { get; internal set; }
        public string Name { get; set; } = string.Empty;
        public Category? Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        /// <summary>The box that get_BoundingBox returns; null when the element has no geometry.</summary>
        public BoundingBoxXYZ? Bounds { get; set; }

        public IEnumerable<Parameter> Parameters => _named.Values;

        public Parameter AddParameter(string name, object? value = null, bool isReadOnly = false) =>
            _named[name] = new Parameter(this, name, value, isReadOnly);

        public Parameter AddParameter(BuiltInParameter id, object? value) =>
            _builtIn[id] = new Parameter(this, id.ToString(), value, false);

        public Parameter? LookupParameter(string name) => _named.TryGetValue(name, out var p) ? p : null;

        public Parameter? get_Parameter(BuiltInParameter id) => _builtIn.TryGetValue(id, out var p) ? p : null;

        public BoundingBoxXYZ? get_BoundingBox(View? view) => Bounds;

        public ElementId GetTypeId() => TypeId;
    }

    public class Parameter
    {
        private object? _value;

        public Parameter(Element element, string name, object? value, bool isReadOnly)
        {
            Element = element;
            Name = name;
            _value = value;
            IsReadOnly = isReadOnly;
        }

        public Element Element { get; }
        public string Name { get; }
        public bool IsReadOnly { get; }
        public bool HasValue => _value != null;

        public string? AsString() => _value as string;
        public double AsDouble() => _value is double d ? d : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        public bool Set(string value)
        {
            if (IsReadOnly) throw new InvalidOperationException($"The parameter {Name} is read-only.");
            if (Element.Document?.IsModifiable != true)
                throw new InvalidOperationException("Attempt to modify the model outside of a transaction.");
            _value = value;
            return true;
        }
    }

    public class ElementType : Element
    {
    }

    public class WallType : ElementType
    {
        public WallType() => Category = new Category(BuiltInCategory.OST_Walls);

        public WallKind Kind { get; set; }
    }

    public class Wall : Element
    {
        public Wall() => Category = new Category(BuiltInCategory.OST_Walls);
    }

    public class Level : Element
    {
        public Level() => Category = new Category(BuiltInCategory.OST_Levels);

        public double Elevation { get; set; }
    }

    public class Grid : Element
    {
        public Grid() => Category = new Category(BuiltInCategory.OST_Grids);

        public Curve? Curve { get; set; }
    }

    public class AssemblyInstance : Element
    {
        public AssemblyInstance() => Category = new Category(BuiltInCategory.OST_Assemblies);

        public List<ElementId> MemberIds { get; } = new List<ElementId>();

        public ICollection<ElementId> GetMemberIds() => MemberIds;
    }

    public class View : Element
    {
    }

    public class ElementSet
    {
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = new XYZ(0, 0, 0);
        public XYZ Max { get; set; } = new XYZ(0, 0, 0);
    }

    public abstract class Curve
    {
    }

    public class Line : Curve
    {
        private Line(XYZ origin, XYZ direction)
        {
            Origin = origin;
            Direction = direction;
        }

        public XYZ Origin { get; }
        public XYZ Direction { get; }

        public static Line CreateBound(XYZ start, XYZ end)
        {
            double dx = end.X - start.X, dy = end.Y - start.Y, dz = end.Z - start.Z;
            var length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            return new Line(start, new XYZ(dx / length, dy / length, dz / length));
        }
    }
}
