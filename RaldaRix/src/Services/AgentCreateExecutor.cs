/*
 * Turns an agent's parsed drawing request into new AutoCAD geometry in model space. Apply routes
 * on the action's kind to one creator per element. Each creator takes sizes from a regex match on
 * the user's text or from the action's number and unit, and finds a start point from a scene host,
 * the selection, a requested point or the view center. Whenever a value is missing it returns a
 * question with KeepTaskOpen set. Every creator draws through Draw, which locks the document,
 * wraps one model-space transaction in an undo mark and counts the net change in entries. Drawn
 * turns that count into the reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    public static class AgentCreateExecutor
    {
        /// <summary>
        /// The kind is trimmed and lowercased, so "Wall " and "wall" both match. A null userText
        /// becomes an empty string, so the regex helpers always get a string.
        /// </summary>
        public static AgentEditResult Apply(Editor ed, Database db, AgentTurnResponse action, AgentScene scene, string userText)
        {
            if (ed == null || db == null || action == null)
                return new AgentEditResult { KeepTaskOpen = true, Message = "No active drawing. Open a drawing, select the entities, and try again." };
            string kind = (action.Kind ?? "").Trim().ToLowerInvariant();
            string text = userText ?? "";
            switch (kind)
            {
                case "wall": return CreateWall(ed, db, action, scene, text);
                case "door": return CreateOpening(ed, db, action, scene, text, door: true);
                case "window": return CreateOpening(ed, db, action, scene, text, door: false);
                case "column": return CreateColumn(ed, db, action, scene, text);
                case "room": return CreateRoom(ed, db, action, scene, text);
                case "grid": return CreateGrid(ed, db, action, scene, text);
                case "dimension": return CreateDimension(ed, db, action, scene, text);
                default: return new AgentEditResult { KeepTaskOpen = true, Message = "I can't draw that yet. I can draw walls, doors, windows, columns, rooms, grids, and dimensions." };
            }
        }

        private static AgentEditResult CreateWall(Editor ed, Database db, AgentTurnResponse action, AgentScene scene, string text)
        {
            // This pattern only takes a number and unit followed by "long" or a direction word, so
            // a thickness in the same sentence is not read as the length. For example, "4 m north,
            // 230 mm thick" gives 4 m. If no such phrase exists, the null pattern in the second
            // call goes straight to action.Distance and Unit.
            double? length = Measure(db, action.Distance, action.Unit, text, @"(\d+(?:\.\d+)?)\s*(mm|cm|m|in|ft)\s+(?:long|north|south|east|west|up|down|left|right)");
            if (length == null) length = Measure(db, action.Distance, action.Unit, text, null);
            double? thickness = Thickness(db, action, text);
            // With a host, the new wall starts at that host's CenterEnd, so it continues the
            // referenced wall.
            Point3d? anchor = FindAnchor(db, scene, action);
            Vector3d? direction = DirectionOf(action.Direction);
            if (length == null || thickness == null || direction == null)
                return new AgentEditResult { KeepTaskOpen = true, Message = "How long, how thick, and which way? For example, 4 m north, 230 mm thick." };

            Point3d start;
            if (anchor.HasValue) start = anchor.Value;
            else
            {
                Point3d? center = PlacementCenter(ed, action);
                if (center == null) return new AgentEditResult { KeepTaskOpen = true, Message = "Select a point to start the wall from, then tell me again." };
                // Without an anchor, the wall is centered on the placement point. For example, 4 m
                // north about (0,0) in a metre drawing runs from (0,-2) to (0,2).
                start = center.Value - direction.Value * (length.Value * 0.5);
            }
            Point3d end = start + direction.Value * length.Value;
            int count = Draw(ed, db, (tr, space) => AddWallFaces(tr, space, db, start, end, thickness.Value));
            return Drawn(count, "Drew a wall.");
        }

        private static AgentEditResult CreateOpening(Editor ed, Database db, AgentTurnResponse action, AgentScene scene, string text, bool door)
        {
            // Openings need a wall host whose Confidence is "high", compared without regard to
            // case. Anything less makes the agent ask which wall to use.
            AgentPlanElement host = FindHost(scene, action.HostId, "wall");
            if (host == null || !string.Equals(host.Confidence, "high", StringComparison.OrdinalIgnoreCase))
                return new AgentEditResult { KeepTaskOpen = true, Message = "Which wall should I use?" };
            double? width = Measure(db, action.Width, action.Unit, text, @"(\d+(?:\.\d+)?)\s*(mm|cm|m|in|ft)\s+wide");
            string position = (action.Position ?? "").Trim().ToLowerInvariant();
            string swing = (action.Swing ?? "").Trim().ToLowerInvariant();
            // Sliding is read from the user's words, not from the action, and only for doors. A
            // sliding door does not need a swing.
            bool sliding = door && text.IndexOf("sliding", StringComparison.OrdinalIgnoreCase) >= 0;
            if (width == null || string.IsNullOrWhiteSpace(position) || (door && !sliding && string.IsNullOrWhiteSpace(swing)))
                return new AgentEditResult { KeepTaskOpen = true, Message = door
                    ? "How wide, where along the wall, and which way should it swing?"
                    : "How wide, and where along the wall?" };

            Vector3d along = host.CenterEnd - host.CenterStart;
            if (along.Length < 1e-6)
                return new AgentEditResult { KeepTaskOpen = true, Message = "I could not find that wall's length. Select the wall and tell me again." };
            Vector3d dir = along.GetNormal();
            double wallLength = along.Length;
            // The offset is the opening center's distance from CenterStart. For a 5 m wall and a
            // 0.9 m width, "start" gives 0.45, "end" gives 4.55, and any other position gives 2.5.
            double offset = position == "start" ? width.Value * 0.5
                : position == "end" ? wallLength - width.Value * 0.5
                : wallLength * 0.5;
            // An opening wider than the wall fails here. For example, a 6 m width on a 5 m wall
            // puts the midpoint 2.5 below the 3 m minimum.
            if (offset < width.Value * 0.5 || offset > wallLength - width.Value * 0.5)
                return new AgentEditResult { KeepTaskOpen = true, Message = "That opening does not fit on the wall. Choose a shorter width or another wall." };
            Point3d center = host.CenterStart + dir * offset;
            Point3d gapStart = center - dir * (width.Value * 0.5);
            Point3d gapEnd = center + dir * (width.Value * 0.5);
            // perp is the axis turned a quarter turn counterclockwise. Only "right" flips it, so
            // "left" or any other swing keeps this side.
            Vector3d perp = new Vector3d(-dir.Y, dir.X, 0.0);
            if (swing == "right") perp = -perp;

            int count = Draw(ed, db, (tr, space) =>
            {
                // Every line handle of the host gets the same gap cut. Handles that do not resolve
                // to a Line are skipped inside CutLine.
                foreach (string handle in host.Handles ?? new List<string>())
                    CutLine(db, tr, space, handle, gapStart, gapEnd);
                if (!door)
                {
                    // A window gets two glazing lines either side of the axis, offset by 20% of
                    // the wall thickness but never less than 0.02 m. Two jamb lines across the
                    // full thickness then close the gap ends.
                    double offPos = Math.Max(host.ThicknessDrawing * 0.2, UnitUtils.FromMeters(0.02, db));
                    AddLine(tr, space, db, gapStart + perp * offPos, gapEnd + perp * offPos);
                    AddLine(tr, space, db, gapStart - perp * offPos, gapEnd - perp * offPos);
                    double reveal = host.ThicknessDrawing * 0.5;
                    if (reveal > 0.0)
                    {
                        AddLine(tr, space, db, gapStart + perp * reveal, gapStart - perp * reveal);
                        AddLine(tr, space, db, gapEnd + perp * reveal, gapEnd - perp * reveal);
                    }
                    return;
                }
                if (sliding)
                {
                    // A sliding door draws two half-width panels on opposite sides of the axis,
                    // meeting at the opening center.
                    double pocket = Math.Max(host.ThicknessDrawing * 0.15, UnitUtils.FromMeters(0.02, db));
                    AddLine(tr, space, db, gapStart + perp * pocket, center + perp * pocket);
                    AddLine(tr, space, db, center - perp * pocket, gapEnd - perp * pocket);
                    return;
                }
                // A swing door hinges at gapStart and opens toward perp.
                AddLeafAndArc(tr, space, db, gapStart, dir, perp, width.Value);
            });
            return Drawn(count, door ? "Drew a door." : "Drew a window.");
        }

        private static AgentEditResult CreateColumn(Editor ed, Database db, AgentTurnResponse action, AgentScene scene, string text)
        {
            // Any number and unit anywhere in the text is taken as the size. It is the side of a
            // square or the diameter of a circle.
            double? size = Measure(db, action.Width, action.Unit, text, @"(\d+(?:\.\d+)?)\s*(mm|cm|m|in|ft)");
            string shape = (action.Shape ?? "").Trim().ToLowerInvariant();
            Point3d? anchor = FindAnchor(db, scene, action);
            if (size == null || (shape != "rect" && shape != "round"))
                return new AgentEditResult { KeepTaskOpen = true, Message = "How big, and should the column be square or round? For example, 300 mm square." };
            if (anchor == null)
            {
                anchor = PlacementCenter(ed, action);
                if (anchor == null) return new AgentEditResult { KeepTaskOpen = true, Message = "Select where the column should go, then tell me again." };
            }
            int count = Draw(ed, db, (tr, space) =>
            {
                if (shape == "round") AddEntity(tr, space, db, new Circle(anchor.Value, Vector3d.ZAxis, size.Value * 0.5));
                else
                {
                    double half = size.Value * 0.5;
                    // The square is always axis-aligned around the anchor. No direction is
                    // applied.
                    Polyline square = new Polyline();
                    square.AddVertexAt(0, new Point2d(anchor.Value.X - half, anchor.Value.Y - half), 0, 0, 0);
                    square.AddVertexAt(1, new Point2d(anchor.Value.X + half, anchor.Value.Y - half), 0, 0, 0);
                    square.AddVertexAt(2, new Point2d(anchor.Value.X + half, anchor.Value.Y + half), 0, 0, 0);
                    square.AddVertexAt(3, new Point2d(anchor.Value.X - half, anchor.Value.Y + half), 0, 0, 0);
                    square.Closed = true;
                    AddEntity(tr, space, db, square);
                }
            });
            return Drawn(count, "Drew a column.");
        }

        private static AgentEditResult CreateRoom(Editor ed, Database db, AgentTurnResponse action, AgentScene scene, string text)
        {
            // No pattern is passed, so width comes only from action.Width and depth only from
            // action.Distance, both in action.Unit.
            double? width = Measure(db, action.Width, action.Unit, text, null);
            double? depth = Measure(db, action.Distance, action.Unit, text, null);
            double? thickness = Thickness(db, action, text);
            Point3d? anchor = FindAnchor(db, scene, action);
            Vector3d? direction = DirectionOf(action.Direction);
            if (width == null || depth == null || thickness == null || direction == null)
                return new AgentEditResult { KeepTaskOpen = true, Message = "How wide, how deep, how thick are the walls, and which way? For example, 4 m by 3 m, 230 mm thick, north." };
            // side is the left-hand normal of the direction. The room runs its width along the
            // direction and its depth to the left.
            Vector3d side = new Vector3d(-direction.Value.Y, direction.Value.X, 0.0);
            if (anchor == null)
            {
                Point3d? center = PlacementCenter(ed, action);
                if (center == null) return new AgentEditResult { KeepTaskOpen = true, Message = "Select a point for the room's corner, then tell me again." };
                // The point is taken as the room's center, and the anchor corner is moved back
                // half the width and half the depth.
                anchor = center.Value - direction.Value * (width.Value * 0.5) - side * (depth.Value * 0.5);
            }
            int count = Draw(ed, db, (tr, space) =>
            {
                Point3d a = anchor.Value;
                // The four walls trace the rectangle from the anchor: along the direction, then to
                // the side, then back, then home. Each call draws that wall's two faces on its
                // own.
                AddWallFaces(tr, space, db, a, a + direction.Value * width.Value, thickness.Value);
                AddWallFaces(tr, space, db, a + direction.Value * width.Value, a + direction.Value * width.Value + side * depth.Value, thickness.Value);
                AddWallFaces(tr, space, db, a + direction.Value * width.Value + side * depth.Value, a + side * depth.Value, thickness.Value);
                AddWallFaces(tr, space, db, a + side * depth.Value, a, thickness.Value);
            });
            return Drawn(count, "Drew a room.");
        }

        private static AgentEditResult CreateGrid(Editor ed, Database db, AgentTurnResponse action, AgentScene scene, string text)
        {
            // Any number and unit in the text is taken as the spacing, and it wins over
            // action.Spacing.
            double? spacing = Measure(db, action.Spacing, action.Unit, text, @"(\d+(?:\.\d+)?)\s*(mm|cm|m|in|ft)");
            int count = action.Count ?? 0;
            Point3d? anchor = FindAnchor(db, scene, action);
            Vector3d? direction = DirectionOf(action.Direction);
            if (spacing == null || count < 1 || direction == null)
                return new AgentEditResult { KeepTaskOpen = true, Message = "What spacing, how many lines, and which way? For example, 4 m, 3 lines, north." };
            // Unlike a room, the grid is laid out to the right of the direction.
            Vector3d side = new Vector3d(direction.Value.Y, -direction.Value.X, 0.0);
            // Each line is the spacing times the count, but never shorter than two spacings. For
            // example, 4 m spacing and 3 lines gives 12 m, and a single line gives 8 m.
            double length = spacing.Value * Math.Max(count, 2);
            if (anchor == null)
            {
                Point3d? center = PlacementCenter(ed, action);
                if (center == null) return new AgentEditResult { KeepTaskOpen = true, Message = "Select where the grid should start, then tell me again." };
                // The point is taken as the grid's center, both along the lines and across them.
                anchor = center.Value - direction.Value * (length * 0.5) - side * (spacing.Value * (count - 1) * 0.5);
            }
            // This is the bubble radius, 0.4 m in drawing units. Each circle is centered one
            // radius behind the line start, so it touches the line's end.
            double bubble = UnitUtils.FromMeters(0.4, db);
            int added = Draw(ed, db, (tr, space) =>
            {
                for (int i = 0; i < count; i++)
                {
                    Point3d start = anchor.Value + side * spacing.Value * i;
                    Point3d end = start + direction.Value * length;
                    AddLine(tr, space, db, start, end);
                    Point3d head = start - direction.Value * bubble;
                    AddEntity(tr, space, db, new Circle(head, Vector3d.ZAxis, bubble));
                    // Labels are numbered from 1 and middle-centered on the bubble center.
                    DBText label = new DBText
                    {
                        Position = head,
                        Height = bubble * 0.7,
                        TextString = (i + 1).ToString(CultureInfo.InvariantCulture),
                        Justify = AttachmentPoint.MiddleCenter,
                        AlignmentPoint = head,
                    };
                    AddEntity(tr, space, db, label);
                    // The label is aligned after it is in the database, so its position is
                    // recomputed from AlignmentPoint.
                    label.AdjustAlignment(db);
                }
            });
            return Drawn(added, "Drew a grid.");
        }

        private static AgentEditResult CreateDimension(Editor ed, Database db, AgentTurnResponse action, AgentScene scene, string text)
        {
            // Any host kind is found, then checked against "wall" or "room". This check is
            // case-sensitive.
            AgentPlanElement host = FindHost(scene, action.HostId, null);
            if (host == null || (host.Kind != "wall" && host.Kind != "room"))
                return new AgentEditResult { KeepTaskOpen = true, Message = "Which wall or room edge should I dimension?" };
            Point3d first = host.CenterStart;
            Point3d second = host.CenterEnd;
            if (first.DistanceTo(second) < 1e-6)
                return new AgentEditResult { KeepTaskOpen = true, Message = "I could not find an edge to dimension. Select the wall and tell me again." };
            // action.Distance is the offset of the dimension line from the measured edge. Without
            // it, the offset defaults to 0.3 m.
            double offset = Measure(db, action.Distance, action.Unit, text, null) ?? UnitUtils.FromMeters(0.3, db);
            // Explicit points replace the host's centerline only when all four are given and the
            // two points differ.
            if (action.DimX1 != null && action.DimY1 != null && action.DimX2 != null && action.DimY2 != null)
            {
                Point3d candidateFirst = new Point3d(action.DimX1.Value, action.DimY1.Value, 0.0);
                Point3d candidateSecond = new Point3d(action.DimX2.Value, action.DimY2.Value, 0.0);
                if (candidateFirst.DistanceTo(candidateSecond) > 1e-6) { first = candidateFirst; second = candidateSecond; }
            }
            Vector3d along = second - first;
            Vector3d normal = along.GetNormal();
            // outward starts as the left-hand normal of first-to-second.
            Vector3d outward = new Vector3d(-normal.Y, normal.X, 0.0);
            if (action.DimTowardX != null && action.DimTowardY != null)
            {
                // farSide is true when the toward point lies on the outward side or on the line
                // itself. In "external" mode the dimension ends up away from that point. In any
                // other mode it ends up on the point's side.
                bool farSide = (new Point3d(action.DimTowardX.Value, action.DimTowardY.Value, 0.0) - (first + along * 0.5)).DotProduct(outward) >= 0.0;
                if (farSide == string.Equals(action.DimMode, "external", StringComparison.OrdinalIgnoreCase)) outward = -outward;
            }
            Point3d mid = first + along * 0.5 + outward * offset;
            int count = Draw(ed, db, (tr, space) =>
            {
                AlignedDimension dimension = new AlignedDimension { XLine1Point = first, XLine2Point = second, DimLinePoint = mid, LayerId = db.Clayer };
                // The current dimension style is only assigned when the drawing has one set.
                if (db.Dimstyle != ObjectId.Null) dimension.DimensionStyle = db.Dimstyle;
                AddEntity(tr, space, db, dimension);
            });
            return Drawn(count, "Added a dimension.");
        }

        /// <summary>
        /// The axis line is never added to the drawing. It only feeds the offset and is disposed at
        /// the end. If the library offset throws or returns fewer than two curves, two parallel
        /// lines are drawn by hand instead.
        /// </summary>
        private static void AddWallFaces(Transaction tr, BlockTableRecord space, Database db, Point3d start, Point3d end, double thickness)
        {
            Line axis = new Line(start, end);
            Curve[] faces;
            try { faces = CurveOps.OffsetBothSides(axis, thickness * 0.5); }
            catch { faces = new Curve[0]; }
            if (faces.Length >= 2)
            {
                foreach (Curve face in faces) AddEntity(tr, space, db, face);
            }
            else
            {
                Vector3d along = end - start;
                // A zero-length wall draws nothing in the fallback.
                if (along.Length < 1e-6) return;
                Vector3d offset = new Vector3d(-along.Y, along.X, 0.0).GetNormal() * (thickness * 0.5);
                AddLine(tr, space, db, start + offset, end + offset);
                AddLine(tr, space, db, start - offset, end - offset);
            }
            axis.Dispose();
        }

        /// <summary>
        /// The leaf runs from the hinge to the open position. An Arc sweeps counterclockwise from
        /// its start angle, so the angles are swapped when the counterclockwise sweep from open to
        /// closed exceeds half a turn. For example, along east and swing north gives start π/2, end
        /// 0 and sweep 3π/2, so it swaps to 0 through π/2, a quarter arc.
        /// </summary>
        private static void AddLeafAndArc(Transaction tr, BlockTableRecord space, Database db, Point3d hinge, Vector3d along, Vector3d swing, double width)
        {
            Point3d closed = hinge + along * width;
            Point3d open = hinge + swing * width;
            AddLine(tr, space, db, hinge, open);
            double startAngle = Math.Atan2(open.Y - hinge.Y, open.X - hinge.X);
            double endAngle = Math.Atan2(closed.Y - hinge.Y, closed.X - hinge.X);
            double sweep = endAngle - startAngle;
            while (sweep < 0.0) sweep += Math.PI * 2.0;
            if (sweep > Math.PI) { double t = startAngle; startAngle = endAngle; endAngle = t; }
            AddEntity(tr, space, db, new Arc(hinge, width, startAngle, endAngle));
        }

        /// <summary>
        /// Only Line entities are cut. a and b are the gap ends as fractions of the line's length.
        /// </summary>
        private static void CutLine(Database db, Transaction tr, BlockTableRecord space, string handle, Point3d gapStart, Point3d gapEnd)
        {
            ObjectId id;
            if (!TryObjectId(db, handle, out id)) return;
            Line line = tr.GetObject(id, OpenMode.ForWrite, false) as Line;
            if (line == null) return;
            double a = Project(line.StartPoint, line.EndPoint, gapStart);
            double b = Project(line.StartPoint, line.EndPoint, gapEnd);
            if (a > b) { double t = a; a = b; b = t; }
            // The gap is clamped to the line, so a gap over either end leaves nothing past it.
            a = Math.Max(a, 0.0);
            b = Math.Min(b, 1.0);
            // The cut is skipped when the clamped gap covers under 2% of the line, ends in its
            // first 2%, or starts in its last 2%.
            if (b - a < 0.02 || b < 0.02 || a > 0.98) return;
            // For example, a line from 0 to 10 with a gap from 4 to 5 gives a=0.4 and b=0.5. The
            // line becomes 0 to 4, and a new line runs from 5 to 10.
            Point3d gs = Lerp(line.StartPoint, line.EndPoint, a);
            Point3d ge = Lerp(line.StartPoint, line.EndPoint, b);
            // A gap from the line's start keeps only the part after it (none when it covers the line).
            if (a <= 0.0) { if (b >= 1.0) line.Erase(); else line.StartPoint = ge; return; }
            // Read the old end point before the line is shortened, because the new tail line must
            // reach it. A gap up to the end leaves a zero-length tail, which AddLine skips.
            Point3d end = line.EndPoint;
            line.EndPoint = gs;
            AddLine(tr, space, db, ge, end);
        }

        /// <summary>
        /// A null element list counts as empty. Ids are matched without regard to case, and a null
        /// kind accepts any kind.
        /// </summary>
        private static AgentPlanElement FindHost(AgentScene scene, string hostId, string kind)
        {
            return (scene.Elements ?? new List<AgentPlanElement>()).FirstOrDefault(item =>
                string.Equals(item.Id, hostId, StringComparison.OrdinalIgnoreCase) &&
                (kind == null || string.Equals(item.Kind, kind, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// An explicit point needs both PlaceX and PlaceY. Otherwise the center of the current view
        /// is used, or null when no view bounds are available.
        /// </summary>
        private static Point3d? PlacementCenter(Editor ed, AgentTurnResponse action)
        {
            if (action.PlaceX.HasValue && action.PlaceY.HasValue)
            {
                return new Point3d(action.PlaceX.Value, action.PlaceY.Value, 0);
            }
            Extents2d? bounds = AgentSceneReader.ViewBounds(ed);
            if (bounds == null) return null;
            return new Point3d((bounds.Value.MinPoint.X + bounds.Value.MaxPoint.X) * 0.5,
                               (bounds.Value.MinPoint.Y + bounds.Value.MaxPoint.Y) * 0.5, 0.0);
        }

        /// <summary>
        /// A host with a non-zero centerline gives its end point. Otherwise each selected handle is
        /// tried in order, and the first point found is returned with Z flattened to zero.
        /// </summary>
        private static Point3d? FindAnchor(Database db, AgentScene scene, AgentTurnResponse action)
        {
            AgentPlanElement host = FindHost(scene, action.HostId, null);
            if (host != null)
            {
                if (host.CenterStart.DistanceTo(host.CenterEnd) > 1e-6) return host.CenterEnd;
            }
            foreach (AgentSceneEntity candidate in scene.Selection ?? new List<AgentSceneEntity>())
            {
                ObjectId id;
                if (!TryObjectId(db, candidate.Handle, out id)) continue;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Entity entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    Point3d? point = null;
                    DBPoint pointRef = entity as DBPoint;
                    if (pointRef != null) point = pointRef.Position;
                    else if (entity is Circle circle) point = circle.Center;
                    else if (entity is BlockReference blockRef) point = blockRef.Position;
                    else if (entity is Curve curve) point = curve.EndPoint;
                    tr.Commit();
                    if (point != null) return new Point3d(point.Value.X, point.Value.Y, 0.0);
                }
            }
            return null;
        }

        /// <summary>
        /// Thickness phrased in the text, as "230 mm thick" or "thickness 230 mm", wins over
        /// action.Thickness. For example, 230 and "mm" become 0.23 m, then drawing units.
        /// </summary>
        private static double? Thickness(Database db, AgentTurnResponse action, string text)
        {
            Match phrased = Regex.Match(text ?? "", @"(\d+(?:\.\d+)?)\s*(mm|cm|m|in|ft)\s*thick", RegexOptions.IgnoreCase);
            if (!phrased.Success) phrased = Regex.Match(text ?? "", @"thick(?:ness)?\s*(\d+(?:\.\d+)?)\s*(mm|cm|m|in|ft)", RegexOptions.IgnoreCase);
            double value;
            if (phrased.Success && double.TryParse(phrased.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return ToDrawing(db, value, phrased.Groups[2].Value);
            return ToDrawing(db, action.Thickness, action.Unit);
        }

        /// <summary>
        /// Group 1 of the pattern must be the number and group 2 the unit. The number is parsed
        /// with invariant culture, so a comma decimal does not parse, and the action's values are
        /// used instead.
        /// </summary>
        private static double? Measure(Database db, double? number, string unit, string text, string pattern)
        {
            if (!string.IsNullOrWhiteSpace(pattern))
            {
                Match match = Regex.Match(text ?? "", pattern, RegexOptions.IgnoreCase);
                double value;
                if (match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    return ToDrawing(db, value, match.Groups[2].Value);
            }
            return ToDrawing(db, number, unit);
        }

        /// <summary>
        /// Returns null for a missing or negative number or an unknown unit, which makes the caller
        /// ask again. Zero is allowed. For example, 4 ft becomes 1.2192 m, then drawing units.
        /// </summary>
        private static double? ToDrawing(Database db, double? number, string unit)
        {
            double meters;
            if (number == null || number.Value < 0.0 || !TryUnitToMeters(unit, out meters)) return null;
            return UnitUtils.FromMeters(number.Value * meters, db);
        }

        /// <summary>
        /// Compass and screen words map to unit world vectors. Anything else gives null, so the
        /// caller asks which way.
        /// </summary>
        private static Vector3d? DirectionOf(string direction)
        {
            switch ((direction ?? "").Trim().ToLowerInvariant())
            {
                case "north": case "up": return new Vector3d(0, 1, 0);
                case "south": case "down": return new Vector3d(0, -1, 0);
                case "east": case "right": return new Vector3d(1, 0, 0);
                case "west": case "left": return new Vector3d(-1, 0, 0);
                default: return null;
            }
        }

        /// <summary>
        /// The undo marks group the whole edit into one undo step. EndUndoMark runs in finally, and
        /// only if the start mark succeeded. If draw throws, the transaction is disposed without
        /// Commit, so its changes roll back. The count is net, so erased lines reduce it.
        /// </summary>
        private static int Draw(Editor ed, Database db, Action<Transaction, BlockTableRecord> draw)
        {
            Document doc = ed.Document;
            bool marked = TryUndoMark(doc, "StartUndoMark");
            int added = 0;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    int before = space.Cast<ObjectId>().Count();
                    draw(tr, space);
                    added = space.Cast<ObjectId>().Count() - before;
                    tr.Commit();
                }
            }
            finally
            {
                if (marked) TryUndoMark(doc, "EndUndoMark");
            }
            // A failed regen is ignored, because the entities are already committed.
            try { ed.Regen(); } catch { }
            return added;
        }

        /// <summary>
        /// A count of zero or less is reported as a failure that keeps the task open.
        /// </summary>
        private static AgentEditResult Drawn(int count, string success)
        {
            return count <= 0
                ? new AgentEditResult { KeepTaskOpen = true, Message = "I could not draw that. Select an anchor and tell me the size again." }
                : new AgentEditResult { Acted = true, Message = success };
        }

        /// <summary>
        /// Degenerate lines, shorter than 1e-6, are dropped without adding anything.
        /// </summary>
        private static void AddLine(Transaction tr, BlockTableRecord space, Database db, Point3d start, Point3d end)
        {
            if (start.DistanceTo(end) < 1e-6) return;
            AddEntity(tr, space, db, new Line(start, end));
        }

        /// <summary>
        /// Each new entity goes on the current layer and is registered with the transaction, so it
        /// commits or rolls back with the rest.
        /// </summary>
        private static void AddEntity(Transaction tr, BlockTableRecord space, Database db, Entity entity)
        {
            entity.LayerId = db.Clayer;
            space.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
        }

        /// <summary>
        /// Gives the projection parameter of the point along start-to-end, with 0 at start and 1 at
        /// end. For example, (0,0) to (10,0) with point (4,3) gives 0.4. A degenerate segment gives
        /// 0.
        /// </summary>
        private static double Project(Point3d start, Point3d end, Point3d point)
        {
            Vector3d axis = end - start;
            double lengthSquared = axis.DotProduct(axis);
            return lengthSquared < 1e-12 ? 0.0 : (point - start).DotProduct(axis) / lengthSquared;
        }

        private static Point3d Lerp(Point3d start, Point3d end, double t)
        {
            return start + (end - start) * t;
        }

        /// <summary>
        /// Gives the factor that turns a value in this unit into meters. Any unit not listed
        /// returns false.
        /// </summary>
        private static bool TryUnitToMeters(string unit, out double meters)
        {
            switch ((unit ?? "").Trim().ToLowerInvariant())
            {
                case "mm": meters = 0.001; return true;
                case "cm": meters = 0.01; return true;
                case "m": meters = 1.0; return true;
                case "in": meters = 0.0254; return true;
                case "ft": meters = 0.3048; return true;
                default: meters = 0.0; return false;
            }
        }

        /// <summary>
        /// Calls the named method on the COM document by late binding. Any failure, including a
        /// missing COM document, returns false.
        /// </summary>
        private static bool TryUndoMark(Document doc, string methodName)
        {
            try
            {
                object acadDoc = doc.GetAcadDocument();
                acadDoc.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod, null, acadDoc, null);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The handle text is read as hexadecimal, so "2A" means handle 42. Bad text, and handles
        /// that are invalid or erased, return false.
        /// </summary>
        private static bool TryObjectId(Database db, string handleText, out ObjectId id)
        {
            id = ObjectId.Null;
            try
            {
                Handle handle = new Handle(Convert.ToInt64(handleText, 16));
                id = db.GetObjectId(false, handle, 0);
                return id.IsValid && !id.IsErased;
            }
            catch { return false; }
        }
    }
}
