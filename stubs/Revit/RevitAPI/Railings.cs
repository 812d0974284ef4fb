/*
 * Stand-in for the Revit API's railings: a railing runs along a path of curves and may be hosted
 * by an element; its type holds the rails, balusters and posts that the add-ins set.
 */
namespace Autodesk.Revit.DB.Architecture
{
    public class Railing : Element
    {
        private List<Curve> path = [];
        public Railing() { Category = new(BuiltInCategory.OST_StairsRailing); }
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;

        /// <summary>A path is valid when its curves run end to end.</summary>
        public static bool IsValidPathForRailing(CurveLoop curveLoop)
        {
            var curves = curveLoop.ToList();
            return curves.Count > 0 && curves.Zip(curves.Skip(1), (a, b) => a.GetEndPoint(1).DistanceTo(b.GetEndPoint(0)) < 1e-6).All(joined => joined);
        }

        public static Railing Create(Document document, CurveLoop curveLoop, ElementId railingTypeId, ElementId baseLevelId)
        {
            if (!IsValidPathForRailing(curveLoop)) throw new Exceptions.ArgumentException("The curves do not make a continuous railing path.");
            return document.AddElement(new Railing { path = curveLoop.ToList(), typeId = railingTypeId, LevelId = baseLevelId });
        }

        public IList<Curve> GetPath() => path.Select(c => c.Clone()).ToList();

        public bool SetPath(CurveLoop curveLoop)
        {
            if (!IsValidPathForRailing(curveLoop)) throw new Exceptions.ArgumentException("The curves do not make a continuous railing path.");
            var old = path;
            Document.Record(() => path = old);
            path = curveLoop.ToList();
            return true;
        }

        public bool RemoveHost()
        {
            var old = HostId;
            Document.Record(() => HostId = old);
            HostId = ElementId.InvalidElementId;
            return true;
        }

        public bool RailingCanBeHostedByElement(ElementId hostId) => Document.GetElement(hostId) is Floor or Wall;

        /// <summary>The top rail swept along the path at the type's height.</summary>
        public override GeometryElement get_Geometry(Options options)
        {
            var height = (Document.GetElement(typeId) as RailingType)?.TopRailHeight ?? 3;
            // Only the path curves, raised by the top rail height, come back here, with 3 used
            // when the type is not a RailingType; Revit returns the railing's modelled rails,
            // balusters and posts.
            return Geometry(path.Select(c => c.CreateTransformed(Transform.CreateTranslation(XYZ.BasisZ * height))).ToArray());
        }
    }

    public class RailingType : ElementType
    {
        public ElementId TopRailType { get; set; } = ElementId.InvalidElementId;
        public ElementId PrimaryHandrailType { get; set; } = ElementId.InvalidElementId;
        public ElementId SecondaryHandrailType { get; set; } = ElementId.InvalidElementId;
        public double TopRailHeight { get; set; } = 3;
        public NonContinuousRailStructure RailStructure { get; private set; } = new();
        public BalusterPlacement BalusterPlacement { get; private set; } = new();

        public override ElementType Duplicate(string name)
        {
            var copy = (RailingType)base.Duplicate(name);
            // The copy's list holds the same NonContinuousRailInfo objects, so setting ProfileId
            // on a rail of one type changes the other; a type duplicated in Revit gets its own
            // settings.
            copy.RailStructure = new() { rails = RailStructure.rails.ToList() };
            // Only the baluster pattern carries over, sharing its BalusterInfo objects, and the
            // post pattern starts at its defaults, whereas Revit's duplicate keeps the source's
            // posts too.
            copy.BalusterPlacement = new();
            copy.BalusterPlacement.BalusterPattern.balusters.AddRange(BalusterPlacement.BalusterPattern.balusters);
            return copy;
        }
    }

    public class ContinuousRailType : ElementType
    {
        public ElementId ProfileId { get; set; } = ElementId.InvalidElementId;
    }

    public class TopRailType : ContinuousRailType { }
    public class HandRailType : ContinuousRailType { }

    public class NonContinuousRailInfo
    {
        internal NonContinuousRailInfo(string name, double height, double offset) { Name = name; Height = height; Offset = offset; }
        public string Name { get; }
        public double Height { get; }
        public double Offset { get; }
        public ElementId ProfileId { get; set; } = ElementId.InvalidElementId;
        public bool IsValidNonContinuousRailProfile(ElementId profileId) => profileId != ElementId.InvalidElementId;
    }

    public class NonContinuousRailStructure
    {
        internal List<NonContinuousRailInfo> rails = [];
        public int GetNonContinuousRailCount() => rails.Count;
        public void RemoveNonContinuousRail(int index) => rails.RemoveAt(index);
        public NonContinuousRailInfo AddNonContinuousRail(string name, double height, double offset) { var rail = new NonContinuousRailInfo(name, height, offset); rails.Add(rail); return rail; }
    }

    public class BalusterInfo
    {
        public ElementId BalusterFamilyId { get; set; } = ElementId.InvalidElementId;
        public double DistanceFromPreviousOrSpace { get; set; }
    }

    public class BalusterPattern
    {
        internal readonly List<BalusterInfo> balusters = [new()];
        public int GetBalusterCount() => balusters.Count;
        public BalusterInfo GetBaluster(int index) => balusters[index];
        public void RemoveBaluster(int index) => balusters.RemoveAt(index);
    }

    public enum BreakCornerCondition { EachSegmentEnd, AngleGreaterThan, Never }

    public class PostPattern
    {
        public BalusterInfo StartPost { get; } = new();
        public BalusterInfo EndPost { get; } = new();
        public BalusterInfo CornerPost { get; } = new();
        public BreakCornerCondition CornerPostCondition { get; set; }
    }

    public class BalusterPlacement
    {
        public BalusterPattern BalusterPattern { get; } = new();
        public PostPattern PostPattern { get; } = new();
    }
}
