/*
 * Reads the solids in a wall's geometry, including nested instances. It can also sample a wall's
 * shape after an offset cut without keeping the cut: the cut runs inside a transaction group that
 * is always rolled back, and the solids are cloned before that rollback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using static System.Math;

namespace TerrainSculpt
{
    static class SolidExtractor
    {
        internal static List<Solid>
        CollectSolids(GeometryElement Model)
        {
            List<Solid>
            Solids = [];
            // Recurses into instances and skips solids with near-zero volume.
            foreach (GeometryObject Selection in Model)
                if (Selection is Solid Block && Block.Volume > 1E-9)
                    Solids.Add(Block);
                else if (Selection is GeometryInstance Instance)
                    Solids.AddRange(CollectSolids(Instance.GetInstanceGeometry()));
            return Solids;
        }

        internal static List<Solid>
        CreateOffsetSolids(Wall Section, int Primary, double Distance, bool Ignore = false, bool Before = false)
        {
            if (Section == null || Primary < 0 || Primary > 1
             || !Double.IsFinite(Distance) || Abs(Distance) > 15000)
                throw new ArgumentException(Localization.Messages.InvalidArguments);

            // A near-zero distance needs no cut, so the current geometry is cloned directly.
            if (Abs(Distance) < 1E-8)
            {
                List<Solid>
                Volumes = CollectSolids(Section.get_Geometry(new() { DetailLevel = ViewDetailLevel.Fine }));
                return [..Volumes.Select(SolidUtils.Clone)];
            }
            using TransactionGroup
            Session = new(Section.Document, Localization.Messages.Preview);
            _ = Session.Start();
            try
            {
                WallCutter.CutWallOpening(Section.Document, Section, Primary, Distance, null, Ignore, Before);
                List<Solid>
                Volumes = CollectSolids(Section.get_Geometry(new() { DetailLevel = ViewDetailLevel.Fine }));
                return [..Volumes.Select(SolidUtils.Clone)];
            }
            finally
            {
                // The rollback sits in finally, so the cut is undone even when it throws.
                _ = Session.RollBack();
            }
        }
    }
}
