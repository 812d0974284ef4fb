/*
 * Reshapes the top edge of a straight or arc wall, or its bottom edge when bottom is set, so that
 * one end of the edge moves by deltaL and the edge becomes a straight slope between the two end
 * heights. The helper methods work out which axis end an edge or point belongs to and read the
 * wall outline's height at an axis end. CutWallOpening builds a sloped void extrusion in a new
 * family document, loads it and cuts the wall with it, with every step inside one transaction
 * group. After committing, it checks the result and throws if anything drifted, which rolls the
 * whole group back. Walls with an edited profile sketch are handed to WallPlanner instead.
 */
using Autodesk.Revit.DB;
using System;
using System.Linq;
using System.Collections.Generic;
using App.Railings;

namespace TerrainSculpt
{
  internal static class WallCutter
  {
    /// <summary>
    /// Returns the axis end (0 or 1) that the edge belongs to. For each end it takes the edge's
    /// farthest tessellated point in plan and picks the end whose farthest point is closer. Using
    /// the farthest point means the whole edge must lie near that end. For example, if every edge
    /// point is within 0.3 of end 1 and about 20 from end 0, the result is 1.
    /// </summary>
    internal static int ComputeEdgeSide( Wall wall, Edge edge )
    {
      Curve path = ( wall.Location as LocationCurve )?.Curve;
      if( path == null ) throw new ArgumentException( Localization.Messages.Fj() );
      IList<XYZ> points = edge.Tessellate();
      int edgeFirstIndex = MaxDistanceXY( 0 ) < MaxDistanceXY( 1 ) ? 0 : 1;
      // The edge is rejected if even its best end is farther away than 1.5 wall widths plus the
      // ToFeet-converted 50.
      if( MaxDistanceXY( edgeFirstIndex ) > wall.Width * 1.5 + LandscapeBuilder.ToFeet( 50.0 ) ) throw new ArgumentException( Localization.Messages.Hw() );
      return edgeFirstIndex;

      double MaxDistanceXY( int end )
      {
        var p = path.GetEndPoint( end );
        return points.Max( q => new XYZ( q.X - p.X, q.Y - p.Y, 0 ).GetLength() );
      }
    }

    /// <summary>
    /// Picks the axis end nearest to point in plan. The point is rejected if it is more than two
    /// widths plus ToFeet(100) away from that end in plan. It is also rejected if its Z differs
    /// from the edge height at that end by more than one width plus ToFeet(150). The bottom edge is
    /// used when bottom is set, the top edge otherwise.
    /// </summary>
    internal static int ComputeSideForPoint( Wall wall, XYZ point, bool bottom = false )
    {
      if( point == null ) throw new ArgumentException( Localization.Messages.HX() );
      Curve axis = ( (LocationCurve)wall.Location ).Curve;
      int edgeFirstIndex = DistanceXY( 0 ) < DistanceXY( 1 ) ? 0 : 1;
      if( DistanceXY( edgeFirstIndex ) > wall.Width * 2 + LandscapeBuilder.ToFeet( 100 ) ) throw new ArgumentException( Localization.Messages.Hx() );
      if( Math.Abs( point.Z - ( bottom ? GetNearestBottomZ( wall, edgeFirstIndex ) : GetNearestTopZ( wall, edgeFirstIndex ) ) ) > wall.Width + LandscapeBuilder.ToFeet( 150 ) ) throw new ArgumentException( Localization.Messages.HY() );
      return edgeFirstIndex;

      double DistanceXY( int end )
      {
        var e = axis.GetEndPoint( end );
        return new XYZ( point.X - e.X, point.Y - e.Y, 0 ).GetLength();
      }
    }

    /// <summary>
    /// Picks the nearer axis end, then compares the point's vertical distance to the bottom and top
    /// heights there; a tie counts as closer to the top because the comparison is strict.
    /// </summary>
    internal static bool IsCloserToBottomFace( Wall wall, XYZ point )
    {
      Curve axis = ( (LocationCurve)wall.Location ).Curve;
      int edgeFirstIndex = SlabPlanner.Distance2D( point, axis.GetEndPoint( 0 ) ) < SlabPlanner.Distance2D( point, axis.GetEndPoint( 1 ) ) ? 0 : 1;
      return Math.Abs( point.Z - GetNearestBottomZ( wall, edgeFirstIndex ) ) < Math.Abs( point.Z - GetNearestTopZ( wall, edgeFirstIndex ) );
    }

    /// <param name="index">0：首端，1：末端</param>
    internal static double GetNearestBottomZ( Wall wall, int index )
    {
      // Collects both endpoints of every outline curve and returns the Z of the one closest in
      // plan to the axis end; squared distance ranks the same as true distance without a square
      // root. Corners stacked vertically tie, and since OrderBy is stable, the first of them in
      // WallBuilder's curve order wins. An empty curve list makes First throw.
      var p = ( (LocationCurve)wall.Location ).Curve.GetEndPoint( index );
      return WallBuilder.GetWallOutlineCurves( wall ).SelectMany( c => new[] { c.GetEndPoint( 0 ), c.GetEndPoint( 1 ) } ).OrderBy( p1 => ( p1.X - p.X ) * ( p1.X - p.X ) + ( p1.Y - p.Y ) * ( p1.Y - p.Y ) ).First().Z;
    }

    /// <param name="index">0：首端，1：末端</param>
    internal static double GetNearestTopZ( Wall wall, int index )
    {
      // Same search as GetNearestBottomZ, but over WallBuilder.GetWallCurves, so the tie rule
      // depends on that method's curve order.
      var p = ( (LocationCurve)wall.Location ).Curve.GetEndPoint( index );
      return WallBuilder.GetWallCurves( wall ).SelectMany( c => new[] { c.GetEndPoint( 0 ), c.GetEndPoint( 1 ) } ).OrderBy( p1 => ( p1.X - p.X ) * ( p1.X - p.X ) + ( p1.Y - p.Y ) * ( p1.Y - p.Y ) ).First().Z;
    }

    /// <summary>
    /// end chooses which axis end moves. deltaL is converted with ToFeet for plain walls, but it is
    /// added straight to millimetre elevations for sketched walls. shape, when given, is a notch
    /// profile applied after the cut. shapeMoveCut keeps the earlier cutters and the wall's height
    /// constraints untouched.
    /// </summary>
    internal static void CutWallOpening( Document d, Wall wall, int end, double deltaL, DisplaySettings shape, bool shapeMoveCut = false, bool bottom = false )
    {
      LicenceGuard.EnsureLicence();
      // The pattern variable loc is reused below as the axis source, so only Line and Arc
      // locations get past this point.
      if( wall == null || !( wall.Location is LocationCurve loc && ( loc.Curve is Arc || loc.Curve is Line ) ) ) throw new ArgumentException( Localization.Messages.Hy() );

      // Both existing notch profiles are captured before any cutting, so they can be applied again
      // once the new cutter has reshaped the edge.
      DisplaySettings originalTopCutLoop = SweepProfiles.FindProfile( d, wall, false );
      DisplaySettings originalBottomCutLoop = SweepProfiles.FindProfile( d, wall, true );

      Curve axis = loc.Curve;
      // A copy of the starting axis is kept for the final check that the cut did not move the
      // wall.
      Curve originalAxis = axis.Clone();
      var originalVoidIds = InstanceVoidCutUtils.GetCuttingVoidInstances( wall ).ToList();
      // Keeps only the voids not tagged with this wall's UniqueId under the top or bottom key.
      // These are the unrelated cuts that must still be present at the end.
      var originalOtherVoidIds = originalVoidIds.Where( id => StorageSchema.ReadValue( d.GetElement( id ), bottom ? Localization.Messages.HB() : Localization.Messages.Ha() ) != wall.UniqueId ).ToList();

      // With shapeMoveCut, the top edge may only go down (deltaL < 0) and the bottom edge only up
      // (deltaL > 0); zero is rejected either way.
      if( shapeMoveCut && ( bottom ? deltaL <= 0 : deltaL >= 0 ) ) throw new ArgumentException( Localization.Messages.HZ() );

      if( wall.SketchId != ElementId.InvalidElementId )
      {
        if( !double.IsFinite( deltaL ) || Math.Abs( deltaL ) > 15000 || end < 0 || end > 1 ) throw new ArgumentException( Localization.Messages.Hz() );

        var model = WallPlanner.BuildPlan( new[] { wall } );
        // The part elevations are multiplied by 304.8 to turn feet into millimetres, matching
        // deltaL. For example, 10 ft becomes 3048, and a deltaL of -500 at end 0 gives top = 2548.
        double top = WallPlanner.GetPartElevation( model.Parts[0], false, bottom ) * 304.8;
        double bottom2 = WallPlanner.GetPartElevation( model.Parts[0], true, bottom ) * 304.8;

        if( end == 0 )
          top += deltaL;
        else
          bottom2 += deltaL;

        // Grouping lets the family creation and the notch merge into one undo step, or vanish
        // together on rollback.
        using var sketchTran = new TransactionGroup( d, Localization.Messages.hA() );
        sketchTran.Start();
        try
        {
          WallPlanner.CreateFamilyInstances( d, model, top, bottom2, shapeMoveCut, bottom );
          // The wall is fetched again by Id because CreateFamilyInstances has run in between.
          if( shape != null )
            WallBuilder.CreateWallCuts( d, new List<Wall> { (Wall)d.GetElement( wall.Id ) }, shape, true );
          sketchTran.Assimilate();
        }
        catch
        {
          sketchTran.RollBack();
          throw;
        }

        return;
      }

      if( !double.IsFinite( deltaL ) || Math.Abs( deltaL ) > 15000 || end < 0 || end > 1 ) throw new ArgumentException( Localization.Messages.Hz() );
      // Sketched walls, walls whose parameter reads 1, and curtain or stacked kinds are refused.
      if( wall.SketchId != ElementId.InvalidElementId ||
        wall.get_Parameter( (BuiltInParameter)( -1001117 ) )?.AsInteger() == 1 ||
        wall.WallType.Kind != WallKind.Basic )
        throw new ArgumentException( Localization.Messages.ha() );
      // Arcs spanning a half circle or more are rejected, with a 1e-5 tolerance.
      if( axis is Arc arc && arc.GetEndParameter( 1 ) - arc.GetEndParameter( 0 ) >= Math.PI - 0.00001 ) throw new ArgumentException( Localization.Messages.hB() );
      if( !InstanceVoidCutUtils.CanBeCutWithVoid( wall ) ) throw new ArgumentException( Localization.Messages.hb() );

      // The cutter is laid out along the chord from p0 to p1. For p0 = (0,0) and p1 = (10,0):
      // direction = (1,0,0), side = Z × direction = (0,1,0), and wallLength = 10.
      var p0 = axis.GetEndPoint( 0 );
      var p1 = axis.GetEndPoint( 1 );
      var direction = new XYZ( p1.X - p0.X, p1.Y - p0.Y, 0 ).Normalize();
      var side = XYZ.BasisZ.CrossProduct( direction );
      double wallLength = new XYZ( p1.X - p0.X, p1.Y - p0.Y, 0 ).GetLength();
      double heightCoordinatesP0 = bottom ? GetNearestBottomZ( wall, 0 ) : GetNearestTopZ( wall, 0 );
      double heightCoordinatesP1 = bottom ? GetNearestBottomZ( wall, 1 ) : GetNearestTopZ( wall, 1 );
      // Only the chosen end's target height moves; the other end keeps its current edge height.
      if( end == 0 ) heightCoordinatesP0 += LandscapeBuilder.ToFeet( deltaL ); else heightCoordinatesP1 += LandscapeBuilder.ToFeet( deltaL );

      var wallBottomCord = ( (Level)d.GetElement( wall.LevelId ) ).Elevation + ( wall.get_Parameter( BuiltInParameter.WALL_BASE_OFFSET )?.AsDouble() ?? 0 );
      // A bottom target must stay ToFeet(100) below the top at its own end. For the top edge, the
      // lower target must stay ToFeet(100) above the wall's base.
      if( bottom ? heightCoordinatesP0 > GetNearestTopZ( wall, 0 ) - LandscapeBuilder.ToFeet( 100 ) || heightCoordinatesP1 > GetNearestTopZ( wall, 1 ) - LandscapeBuilder.ToFeet( 100 ) : Math.Min( heightCoordinatesP0, heightCoordinatesP1 ) < wallBottomCord + LandscapeBuilder.ToFeet( 100 ) )
        throw new ArgumentException( Localization.Messages.hC() );

      var box = wall.get_BoundingBox( null );
      // The bounding-box corners are projected onto direction and side relative to p0. With 2 ft
      // of padding on each side, the cutter covers the whole wall, including an arc's bulge beyond
      // the chord.
      var boundPoints = new[] { box.Min.X, box.Max.X }.SelectMany( x => new[] { box.Min.Y, box.Max.Y }, ( x, y ) => new XYZ( x, y, 0 ) - new XYZ( p0.X, p0.Y, 0 ) );
      double pathStart = boundPoints.Min( p => p.DotProduct( direction ) ) - 2;
      double pathEnd = boundPoints.Max( p => p.DotProduct( direction ) ) + 2;
      double left = boundPoints.Min( p => p.DotProduct( side ) ) - 2;
      double right = boundPoints.Max( p => p.DotProduct( side ) ) + 2;
      // Height change per foot along the chord. With targets of 12 and 10 over a length of 10,
      // slope = -0.2, so the cutting line at pathStart = -2 sits at 12.4.
      double slope = ( heightCoordinatesP1 - heightCoordinatesP0 ) / wallLength;
      double extrusionTop = Math.Max( Math.Max( heightCoordinatesP0, heightCoordinatesP1 ), box.Max.Z ) + 20;
      // All four points lie in the plane offset by left, so they form one planar quad walked
      // 0→1→2→3. Points 0 and 1 follow the sloped line. Points 2 and 3 sit 20 ft beyond the box:
      // above it for the top edge, below the lowest target and box bottom for the bottom edge.
      var cutterPoints = new[]
      {
        new XYZ(p0.X, p0.Y, 0) + direction * pathStart + side * left + XYZ.BasisZ * (heightCoordinatesP0 + slope * pathStart),
        new XYZ(p0.X, p0.Y, 0) + direction * pathEnd + side * left + XYZ.BasisZ * (heightCoordinatesP0 + slope * pathEnd),
        new XYZ(p0.X, p0.Y, 0) + direction * pathEnd + side * left + XYZ.BasisZ * (bottom ? Math.Min(box.Min.Z, Math.Min(heightCoordinatesP0, heightCoordinatesP1)) - 20 : extrusionTop ),
        new XYZ(p0.X, p0.Y, 0) + direction * pathStart + side * left + XYZ.BasisZ * (bottom ? Math.Min(box.Min.Z, Math.Min(heightCoordinatesP0, heightCoordinatesP1)) - 20 : extrusionTop )
      };

      var tran = new TransactionGroup( d, Localization.Messages.hc() );
      try
      {
        tran.Start();
        // Kept as null while no family document is open, so the catch block only closes one that
        // is still open.
        Document cutterDocument = null;
        try
        {
          cutterDocument = d.Application.NewFamilyDocument( Localization.Messages.hD() );
          Family cutterFamily;
          using( var transaction = new Transaction( cutterDocument, Localization.Messages.hd() ) )
          {
            transaction.Start();
            cutterDocument.OwnerFamily.get_Parameter( BuiltInParameter.FAMILY_ALLOW_CUT_WITH_VOIDS ).Set( 1 );
            var cutterCurves = new CurveArray();
            // The modulo joins point 3 back to point 0, which closes the loop.
            for( int i = 0; i < 4; i++ )
              cutterCurves.Append( Line.CreateBound( cutterPoints[i], cutterPoints[( i + 1 ) % 4] ) );
            var profile = new CurveArrArray();
            profile.Append( cutterCurves );
            var sketchPlane = SketchPlane.Create( cutterDocument, Plane.CreateByNormalAndOrigin( side, cutterPoints[0] ) );
            // The first argument false makes the extrusion a void. It extrudes along the plane
            // normal (side) by right - left, so it spans the wall's full thickness.
            cutterDocument.FamilyCreate.NewExtrusion( false, profile, sketchPlane, right - left );
            transaction.Commit();
          }
          cutterFamily = FamilyLoader.LoadRenamedFamily( cutterDocument, d, Localization.Messages.hE() );
          // The family document is closed without saving once the family is loaded. It is then
          // nulled so the catch block does not close it a second time.
          cutterDocument.Close( false );
          cutterDocument = null;

          using var ttTran = new Transaction( d, Localization.Messages.he() );
          ttTran.Start();
          FailureHandling.Enable( ttTran );
          // Earlier cutters made for this wall are found through the same stored tag that the new
          // cutter receives below.
          var originalCutterIds = new FilteredElementCollector( d )
            .OfClass( typeof( FamilyInstance ) )
            .Cast<FamilyInstance>()
            .Where( fi => StorageSchema.ReadValue( fi, bottom ? Localization.Messages.HB() : Localization.Messages.Ha() ) == wall.UniqueId )
            .Select( fi => fi.Id ).ToList();
          if( !shapeMoveCut )
          {
            if( originalCutterIds.Count > 0 ) d.Delete( originalCutterIds );

            // 调整墙体顶部或底部约束
            if( bottom )
            {
              // 调整底部偏移量，向下增大偏移量
              double wallTopCord = wallBottomCord + wall.get_Parameter( BuiltInParameter.WALL_USER_HEIGHT_PARAM ).AsDouble();
              // The base is lowered to ToFeet(10) below the lower target but never raised. The old
              // top was computed first, so the unconstrained height can be reset to keep the top
              // where it was.
              double wallBottomCordNew = Math.Min( wallBottomCord, Math.Min( heightCoordinatesP0, heightCoordinatesP1 ) - LandscapeBuilder.ToFeet( 10 ) );
              wall.get_Parameter( BuiltInParameter.WALL_BASE_OFFSET ).Set( wallBottomCordNew - ( (Level)d.GetElement( wall.LevelId ) ).Elevation );
              if( wall.get_Parameter( BuiltInParameter.WALL_HEIGHT_TYPE ).AsElementId() == ElementId.InvalidElementId )
              {
                // 仅当墙体顶部没有约束时，调整高度为无约束
                wall.get_Parameter( BuiltInParameter.WALL_USER_HEIGHT_PARAM ).Set( wallTopCord - wallBottomCordNew );
              }
            }
            else
            {
              wall.get_Parameter( BuiltInParameter.WALL_HEIGHT_TYPE ).Set( ElementId.InvalidElementId ); // 顶部无约束
              // The top is lifted 2 ft above the higher target so that the cutter has wall to
              // remove at both ends. For example, with targets of 12 and 10 and a base of 0, the
              // height becomes 14.
              wall.get_Parameter( BuiltInParameter.WALL_USER_HEIGHT_PARAM ).Set( Math.Max( heightCoordinatesP0, heightCoordinatesP1 ) - wallBottomCord + 2 ); // 增大墙高
            }
          }

          // The loaded family's first symbol is used, and it must be active before it can be
          // placed.
          var symbol = (FamilySymbol)d.GetElement( cutterFamily.GetFamilySymbolIds().First() );
          if( !symbol.IsActive ) symbol.Activate();
          // The height and offset changes are regenerated first, and only then are the other voids
          // checked. Any void missing from the wall is added again, while those still cutting it
          // are left alone so no cut is added twice.
          d.Regenerate();
          foreach( var id in originalOtherVoidIds )
          {
            if( !InstanceVoidCutUtils.GetCuttingVoidInstances( wall ).Contains( id ) )
            {
              InstanceVoidCutUtils.AddInstanceVoidCut( d, wall, d.GetElement( id ) );
            }
          }
          // The profile was drawn in project coordinates, so placing the instance unrotated at the
          // origin lines it up with the wall.
          var cutter = d.Create.NewFamilyInstance( XYZ.Zero, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural );
          // The tag lets a later call find and delete this cutter, and it excludes the cutter from
          // another call's list of other voids.
          StorageSchema.StoreValues( cutter, wall.UniqueId, bottom ? Localization.Messages.HB() : Localization.Messages.Ha() );
          d.Regenerate();
          InstanceVoidCutUtils.AddInstanceVoidCut( d, wall, cutter );
          d.Regenerate();
          RailingUpdater.ApplyHiding( d );
          // A commit that fails throws, and the catch block then rolls back the whole group.
          if( ttTran.Commit() != TransactionStatus.Committed ) throw new InvalidOperationException( Localization.Messages.hF() );
          // Both end heights must land within ToFeet(0.5) of their targets. Otherwise the message
          // lists the targets, the actual heights in millimetres, and the resulting edge curves.
          if( Math.Abs( ( bottom ? GetNearestBottomZ( wall, 0 ) : GetNearestTopZ( wall, 0 ) ) - heightCoordinatesP0 ) > LandscapeBuilder.ToFeet( 0.5 ) || Math.Abs( ( bottom ? GetNearestBottomZ( wall, 1 ) : GetNearestTopZ( wall, 1 ) ) - heightCoordinatesP1 ) > LandscapeBuilder.ToFeet( 0.5 ) )
            throw new InvalidOperationException( $"{Localization.Messages.hf()}{heightCoordinatesP0 * 304.8}{Localization.Messages.cv()}{heightCoordinatesP1 * 304.8}{Localization.Messages.hG()}{( bottom ? GetNearestBottomZ( wall, 0 ) : GetNearestTopZ( wall, 0 ) ) * 304.8}{Localization.Messages.cv()}{( bottom ? GetNearestBottomZ( wall, 1 ) : GetNearestTopZ( wall, 1 ) ) * 304.8}{Localization.Messages.hg()}{string.Join( Localization.Messages.hH(), WallBuilder.BuildWallCurves( wall, bottom ).Select( c => $"{c.GetType().Name}{Localization.Messages.hm()}{c.GetEndPoint( 0 )?.ToString()}{Localization.Messages.Lu()}{c.GetEndPoint( 1 )?.ToString()}" ) )}{Localization.Messages.hh()}" );
          if( originalOtherVoidIds.Any( id => !InstanceVoidCutUtils.GetCuttingVoidInstances( wall ).Contains( id ) ) )
            throw new InvalidOperationException( Localization.Messages.hI() );
          var finalAxis = ( (LocationCurve)wall.Location ).Curve;
          // Evaluates both axes at normalized parameters 0, 0.5 and 1. The call fails if any of
          // these points moved more than ToFeet(0.1).
          if( new[] { 0, 0.5, 1 }.Any( t => originalAxis.Evaluate( t, true ).DistanceTo( finalAxis.Evaluate( t, true ) ) > LandscapeBuilder.ToFeet( 0.1 ) ) )
            throw new InvalidOperationException( Localization.Messages.hi() );
          // With shapeMoveCut the earlier cutters were kept, so every void that cut the wall
          // before must still cut it.
          if( shapeMoveCut && originalVoidIds.Any( id => !InstanceVoidCutUtils.GetCuttingVoidInstances( wall ).Contains( id ) ) )
            throw new InvalidOperationException( Localization.Messages.hJ() );
          if( shape != null )
          {
            // 恢复顶部底部缺口部分
            if( shape.Bottom )
              originalBottomCutLoop = shape;
            else
              originalTopCutLoop = shape;
          }
          if( originalTopCutLoop != null )
            WallBuilder.CreateWallCuts( d, new List<Wall> { wall }, originalTopCutLoop, true );
          if( originalBottomCutLoop != null )
            WallBuilder.CreateWallCuts( d, new List<Wall> { wall }, originalBottomCutLoop, true );
          // Railings are reattached only after the wall's final shape is in place.
          KerbOperations.ReattachRailings( d, new[] { wall } );

          tran.Assimilate();
        }
        catch
        {
          // This closes a family document that was still open when the failure happened, which is
          // only possible before it was loaded.
          cutterDocument?.Close( false );
          tran.RollBack();
          throw;
        }
      }
      finally
      {
        tran?.Dispose();
      }
    }
  }
}
