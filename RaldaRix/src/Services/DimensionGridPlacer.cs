/*
 * Draws a structural grid into a block table record inside the caller's transaction: grid lines,
 * circled bubble labels, chained and overall aligned dimensions and, in incremental mode, boxed
 * distance notes that name the columns on each grid. AddGridAndDimensions drives the work. It
 * ensures layers and styles, optionally rebuilds the grid from column-bearing lines plus start and
 * end face lines, then stretches every line across the shared bounds. Next it builds one
 * GridLayoutMetrics object that fixes every offset, pushes the lines out to their extension
 * limits, and draws. All drawing steps read that metrics object, so it must exist before any
 * entity is created. Axis values pass through the same tolerance merge and major-spacing filter
 * everywhere, so bubbles, dimensions and column names agree on which axes exist.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaldaRix.Services
{
    public static class DimensionGridPlacer
    {
        /// <summary>
        /// Floor for the gap between the plan edge and the first dimension line;
        /// CalculateDimensionOffset switches to textHeight × 4 once the text height is above 1.0.
        /// </summary>
        private const double DefaultDimensionOffset = 4.0;
        /// <summary>
        /// Shared tolerance for ApproxEqual and for merging near-equal axis values: 10.0 and
        /// 10.0004 count as one axis, 10.0 and 10.002 do not.
        /// </summary>
        private const double AxisMatchTolerance = 0.001;

        /// <summary>
        /// Every GridLine passed in needs a Line, because AddGridLines sets properties on it and
        /// appends it without checking. The lists are copied, but the GridLine objects and their
        /// Line entities are the caller's, and their endpoints are rewritten here. Setting
        /// incrementalDimensioning alone is enough to switch the layout to bottom and left bubbles
        /// with dimensions counted only from centroid grids, even without columns. The boxed
        /// annotations and the face lines also need a non-empty columns list.
        /// </summary>
        public static void AddGridAndDimensions(
            Transaction tr,
            Database db,
            BlockTableRecord btr,
            IReadOnlyList<GridLine> horizontals,
            IReadOnlyList<GridLine> verticals,
            string gridLayer,
            string dimLayer,
            string bubbleLayer,
            double textHeight,
            string unitsSuffix = "",
            bool incrementalDimensioning = false,
            IReadOnlyList<ColumnPlacement> columns = null)
        {
            try
            {
                // Layers, the grid linetype and the dimension style are ensured before any entity
                // is built, so their ids exist when they are assigned below.
                ObjectId gridLayerId = Layers.EnsureLayer(tr, db, gridLayer, 1);
                ObjectId dimLayerId = Layers.EnsureLayer(tr, db, dimLayer, 3);
                ObjectId bubbleLayerId = Layers.EnsureLayer(tr, db, bubbleLayer, 2);
                ObjectId gridLinetypeId = Layers.EnsureGridCenterDashDotLinetype(tr, db);
                ObjectId dimStyleId = Layers.EnsureDimStyle(db);
                // Null inputs become empty lists; mutable copies let incremental mode replace the
                // whole list without touching the caller's collections.
                var horizontalLines = horizontals?.ToList() ?? new List<GridLine>();
                var verticalLines = verticals?.ToList() ?? new List<GridLine>();
                IncrementalGridContext incremental = null;
                // Incremental mode needs columns to locate the start and end faces; without them
                // the lists stay as given.
                if (incrementalDimensioning && columns != null && columns.Count > 0)
                {
                    incremental = BuildIncrementalContext(horizontalLines, verticalLines, columns);
                    horizontalLines = incremental.Horizontals;
                    verticalLines = incremental.Verticals;
                }
                // Stretches each horizontal from the joint minimum to maximum X at its AxisValue,
                // and each vertical likewise in Y, before the plan rectangle is measured.
                NormalizeGridExtents(horizontalLines, verticalLines);
                // The metrics depend on the normalized lines and must be built before the
                // extension step, which reads the Ext limits from them.
                GridLayoutMetrics gridMetrics = BuildLayoutMetrics(
                    horizontalLines,
                    verticalLines,
                    textHeight,
                    incrementalDimensioning);
                // Overwrites the normalized endpoints with the extension limits, so lines reach
                // out to their bubbles.
                ApplyGridExtensions(horizontalLines, verticalLines, gridMetrics);
                if (incremental != null)
                {
                    // Replaces the centroid-only bounds stored by BuildIncrementalContext with the
                    // plan bounds of the full line set, face lines included.
                    incremental.MinX = gridMetrics.PlanMinX;
                    incremental.MinY = gridMetrics.PlanMinY;
                    incremental.MaxX = gridMetrics.PlanMaxX;
                    incremental.MaxY = gridMetrics.PlanMaxY;
                }
                // Lines go in first, then bubbles and dimensions, all reading the same metrics;
                // annotations come last because they sit outside PlanMaxX and PlanMaxY.
                AddGridLines(tr, db, btr, horizontalLines, verticalLines, gridLayerId, gridLinetypeId);
                AddGridBubbleLabels(tr, btr, bubbleLayerId, textHeight, gridMetrics, horizontalLines, verticalLines);
                AddDimensions(tr, btr, horizontalLines, verticalLines, dimLayerId, dimStyleId, textHeight, unitsSuffix, gridMetrics);
                if (incremental != null)
                {
                    // Annotations use the context for face positions and column names, and the
                    // layout for their anchor edges; they go on the dimension layer.
                    AddIncrementalAnnotations(tr, btr, db, dimLayerId, textHeight, incremental, gridMetrics);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// In standard layout, horizontals run from the outer edge of the left bubbles to the
        /// plan's right edge, and verticals from the plan bottom to the top edge of the top
        /// bubbles. In incremental layout, both run from beyond the bottom or left bubbles to the
        /// plan's top or right edge. Entries without a Line are skipped.
        /// </summary>
        private static void ApplyGridExtensions(
            List<GridLine> horizontals,
            List<GridLine> verticals,
            GridLayoutMetrics layout)
        {
            foreach (var gl in horizontals)
            {
                if (gl?.Line == null) continue;
                gl.Line.StartPoint = new Point3d(layout.ExtMinX, gl.AxisValue, 0);
                gl.Line.EndPoint = new Point3d(layout.ExtMaxX, gl.AxisValue, 0);
            }
            foreach (var gl in verticals)
            {
                if (gl?.Line == null) continue;
                gl.Line.StartPoint = new Point3d(gl.AxisValue, layout.ExtMinY, 0);
                gl.Line.EndPoint = new Point3d(gl.AxisValue, layout.ExtMaxY, 0);
            }
        }

        /// <summary>
        /// Throws when no line yields bounds. The bubble radius is textHeight × 1.2, with a floor
        /// of 1.5. Worked standard case with textHeight 2.5 and planMinY 0: the radius is 3, the
        /// dimension offset is max(4, 10) = 10, the chained row is at Y −10 and the overall row at
        /// −15. TopBubbleCenterY is planMaxY + 3 and the verticals end at planMaxY + 6. Incremental
        /// case with the same text height and four vertical axes: the stack depth is 10 + 5 + 1.875
        /// = 16.875, so BottomBubbleCenterY = planMinY − 16.875 − 3 − 1.875 = planMinY − 21.75.
        /// </summary>
        private static GridLayoutMetrics BuildLayoutMetrics(
            IReadOnlyList<GridLine> horizontals,
            IReadOnlyList<GridLine> verticals,
            double textHeight,
            bool incrementalLayout)
        {
            if (!TryGetGridBounds(horizontals, verticals, out double planMinX, out double planMinY, out double planMaxX, out double planMaxY))
            {
                throw new InvalidOperationException("Unable to determine grid bounds.");
            }

            // A horizontal dimension measures between vertical grid lines, hence the crossed
            // names. Incremental layout counts only grids with column hits, so face lines add no
            // dimension levels.
            IReadOnlyList<GridLine> horizontalDimLines = incrementalLayout
                ? FilterCentroidGrids(verticals)
                : verticals;
            IReadOnlyList<GridLine> verticalDimLines = incrementalLayout
                ? FilterCentroidGrids(horizontals)
                : horizontals;
            // Clamping to two keeps the stack depth defined for sparse grids. A count above two
            // adds the overall-dimension level, matching the point where the dimension methods
            // draw an overall dimension.
            int verticalAxisCount = Math.Max(2, GetAxisValuesForDimensions(horizontalDimLines).Count);
            int horizontalAxisCount = Math.Max(2, GetAxisValuesForDimensions(verticalDimLines).Count);
            double bubbleRadius = Math.Max(textHeight * 1.2, 1.5);
            double bubbleLabelOffset = textHeight * 0.75;
            double horizontalDimStackDepth = CalculateDimStackDepth(textHeight, verticalAxisCount);
            double verticalDimStackDepth = CalculateDimStackDepth(textHeight, horizontalAxisCount);
            var layout = new GridLayoutMetrics
            {
                PlanMinX = planMinX,
                PlanMinY = planMinY,
                PlanMaxX = planMaxX,
                PlanMaxY = planMaxY,
                BubbleRadius = bubbleRadius,
                IncrementalLayout = incrementalLayout
            };

            if (incrementalLayout)
            {
                // Incremental bubbles sit beyond the whole dimension stack plus a label gap, on
                // the bottom and left. The grid lines start at the bubbles' outer edges and stop
                // at the plan's top and right edges.
                layout.BottomBubbleCenterY = planMinY - horizontalDimStackDepth - bubbleRadius - bubbleLabelOffset;
                layout.LeftBubbleCenterX = planMinX - verticalDimStackDepth - bubbleRadius - bubbleLabelOffset;
                layout.ExtMinX = layout.LeftBubbleCenterX - bubbleRadius;
                layout.ExtMinY = layout.BottomBubbleCenterY - bubbleRadius;
                layout.ExtMaxX = planMaxX;
                layout.ExtMaxY = planMaxY;
                SetIncrementalExtensionDimPositions(layout, textHeight, planMinX, planMinY);
            }
            else
            {
                // Standard bubbles touch the plan's top and left edges. The dimensions sit below
                // and to the right instead, so the two never compete for the same side.
                layout.TopBubbleCenterY = planMaxY + bubbleRadius;
                layout.LeftBubbleCenterX = planMinX - bubbleRadius;
                double dimOffset = CalculateDimensionOffset(textHeight);
                layout.HorizontalExtensionLineY = planMinY;
                layout.HorizontalChainedDimY = planMinY - dimOffset;
                layout.HorizontalOverallDimY = planMinY - dimOffset - (textHeight * 2.0);
                layout.VerticalExtensionLineX = planMaxX;
                layout.VerticalChainedDimX = planMaxX + dimOffset;
                layout.VerticalOverallDimX = planMaxX + dimOffset + (textHeight * 2.0);
                layout.ExtMinX = layout.LeftBubbleCenterX - bubbleRadius;
                layout.ExtMinY = planMinY;
                layout.ExtMaxX = planMaxX;
                layout.ExtMaxY = layout.TopBubbleCenterY + bubbleRadius;
            }

            return layout;
        }

        /// <summary>
        /// Chained/overall pair for incremental dims, placed between the plan edge and the nearest grid bubble.
        /// </summary>
        private static void SetIncrementalExtensionDimPositions(
            GridLayoutMetrics layout,
            double textHeight,
            double planMinX,
            double planMinY)
        {
            // Minimum clearance between a dimension line and the bubble's inner edge: with
            // textHeight 2.5 and radius 3 it is max(2.25, 1.05) = 2.25.
            double bubbleMargin = Math.Max(textHeight * 0.9, layout.BubbleRadius * 0.35);

            // Extension points start on the plan's left edge. The pair is fitted between that edge
            // and the right side of the left bubbles.
            layout.VerticalExtensionLineX = planMinX;
            ComputeExtensionDimPair(
                planMinX,
                layout.LeftBubbleCenterX + layout.BubbleRadius,
                textHeight,
                bubbleMargin,
                out double verticalChainedDimX,
                out double verticalOverallDimX);
            layout.VerticalChainedDimX = verticalChainedDimX;
            layout.VerticalOverallDimX = verticalOverallDimX;

            // Same fitting for the bottom side, between planMinY and the top of the bottom
            // bubbles.
            layout.HorizontalExtensionLineY = planMinY;
            ComputeExtensionDimPair(
                planMinY,
                layout.BottomBubbleCenterY + layout.BubbleRadius,
                textHeight,
                bubbleMargin,
                out double horizontalChainedDimY,
                out double horizontalOverallDimY);
            layout.HorizontalChainedDimY = horizontalChainedDimY;
            layout.HorizontalOverallDimY = horizontalOverallDimY;
        }

        /// <summary>
        /// innerEdge is the plan edge and outerEdge the bubble's inner side, which lies at a lower
        /// coordinate, so span is positive. The chained dimension goes on the plan side of the
        /// midpoint and the overall dimension on the bubble side, then each is clamped by
        /// bubbleMargin. Example: inner 0, outer −18.75, textHeight 2.5, margin 2.25. The midpoint
        /// is −9.375 and the spacing is max(4.375, 4.125) = 4.375, which gives chained −7.1875 and
        /// overall −11.5625; both lie inside the clamps of −2.25 and −16.5.
        /// </summary>
        private static void ComputeExtensionDimPair(
            double innerEdge,
            double outerEdge,
            double textHeight,
            double bubbleMargin,
            out double chainedDim,
            out double overallDim)
        {
            double span = innerEdge - outerEdge;
            double mid = (innerEdge + outerEdge) * 0.5;
            double pairSpacing = Math.Max(textHeight * 1.75, span * 0.22);
            chainedDim = mid + pairSpacing * 0.5;
            overallDim = mid - pairSpacing * 0.5;

            double maxChained = innerEdge - bubbleMargin;
            double minOverall = outerEdge + bubbleMargin;
            chainedDim = Math.Min(chainedDim, maxChained);
            overallDim = Math.Max(overallDim, minOverall);

            if (chainedDim - overallDim < pairSpacing * 0.85)
            {
                mid = (innerEdge + outerEdge) * 0.5;
                chainedDim = mid + pairSpacing * 0.5;
                overallDim = mid - pairSpacing * 0.5;
                chainedDim = Math.Min(chainedDim, innerEdge - bubbleMargin);
                overallDim = Math.Max(overallDim, outerEdge + bubbleMargin);
            }
        }

        /// <summary>
        /// Makes no changes when no line yields bounds, as with empty lists or only null Lines.
        /// Null entries are skipped.
        /// </summary>
        private static void NormalizeGridExtents(List<GridLine> horizontals, List<GridLine> verticals)
        {
            if (!TryGetGridBounds(horizontals, verticals, out double minX, out double minY, out double maxX, out double maxY))
                return;

            foreach (var gl in horizontals)
            {
                if (gl?.Line == null) continue;
                gl.Line.StartPoint = new Point3d(minX, gl.AxisValue, 0);
                gl.Line.EndPoint = new Point3d(maxX, gl.AxisValue, 0);
            }

            foreach (var gl in verticals)
            {
                if (gl?.Line == null) continue;
                gl.Line.StartPoint = new Point3d(gl.AxisValue, minY, 0);
                gl.Line.EndPoint = new Point3d(gl.AxisValue, maxY, 0);
            }
        }

        /// <summary>
        /// Depth of the dimension band: the offset, one more row of textHeight × 2 when an overall
        /// dimension will be drawn, and textHeight × 0.75 for text clearance. With textHeight 2.5
        /// and three or more axes: 10 + 5 + 1.875 = 16.875.
        /// </summary>
        private static double CalculateDimStackDepth(double textHeight, int axisCount)
        {
            double offset = CalculateDimensionOffset(textHeight);
            double levelSpacing = axisCount > 2 ? textHeight * 2.0 : 0;
            return offset + levelSpacing + textHeight * 0.75;
        }

        /// <summary>
        /// Filled once by BuildLayoutMetrics and then only read. Plan values are the bounds of the
        /// normalized lines, Ext values are the limits the lines are stretched to, and the
        /// dimension values place extension points and dimension lines. BottomBubbleCenterY is set
        /// only for incremental layout and TopBubbleCenterY only for standard layout.
        /// </summary>
        private sealed class GridLayoutMetrics
        {
            public double PlanMinX { get; set; }
            public double PlanMinY { get; set; }
            public double PlanMaxX { get; set; }
            public double PlanMaxY { get; set; }
            public double ExtMinX { get; set; }
            public double ExtMinY { get; set; }
            public double ExtMaxX { get; set; }
            public double ExtMaxY { get; set; }
            public double BubbleRadius { get; set; }
            public double BottomBubbleCenterY { get; set; }
            public double LeftBubbleCenterX { get; set; }
            public double TopBubbleCenterY { get; set; }
            public double HorizontalExtensionLineY { get; set; }
            public double HorizontalChainedDimY { get; set; }
            public double HorizontalOverallDimY { get; set; }
            public double VerticalExtensionLineX { get; set; }
            public double VerticalChainedDimX { get; set; }
            public double VerticalOverallDimX { get; set; }
            public bool IncrementalLayout { get; set; }
        }

        /// <summary>
        /// State for incremental mode. The grid lists hold centroid grids plus face lines. The
        /// centroid axis lists are sorted and filtered, and the annotation axes add the two faces.
        /// Columns supplies names and face extents.
        /// </summary>
        private sealed class IncrementalGridContext
        {
            public List<GridLine> Horizontals { get; set; } = new List<GridLine>();
            public List<GridLine> Verticals { get; set; } = new List<GridLine>();
            public IReadOnlyList<ColumnPlacement> Columns { get; set; } = Array.Empty<ColumnPlacement>();
            public List<double> CentroidXAxes { get; set; } = new List<double>();
            public List<double> CentroidYAxes { get; set; } = new List<double>();
            public List<double> VerticalAnnotationAxes { get; set; } = new List<double>();
            public List<double> HorizontalAnnotationAxes { get; set; } = new List<double>();
            public double StartFaceX { get; set; }
            public double StartFaceY { get; set; }
            public double EndFaceX { get; set; }
            public double EndFaceY { get; set; }
            public double MinX { get; set; }
            public double MinY { get; set; }
            public double MaxX { get; set; }
            public double MaxY { get; set; }
        }

        /// <summary>
        /// Grids without column hits are left out entirely, so they are neither drawn nor
        /// dimensioned in this mode. The start face is the min corner of the column at the first
        /// X/Y centroid intersection. Each end face is the largest max extent among columns centred
        /// on the last centroid axis, or the first column's max if none match. Example: 400-wide
        /// columns centred at X 0 and 6000 give a start face at −200 and an end face at 6200.
        /// Throws if either axis has no centroid grid.
        /// </summary>
        private static IncrementalGridContext BuildIncrementalContext(
            IReadOnlyList<GridLine> horizontals,
            IReadOnlyList<GridLine> verticals,
            IReadOnlyList<ColumnPlacement> columns)
        {
            var centroidVertical = FilterCentroidGrids(verticals);
            var centroidHorizontal = FilterCentroidGrids(horizontals);
            var xAxes = GetAxisValuesForDimensions(centroidVertical).OrderBy(v => v).ToList();
            var yAxes = GetAxisValuesForDimensions(centroidHorizontal).OrderBy(v => v).ToList();

            if (xAxes.Count == 0 || yAxes.Count == 0)
            {
                throw new InvalidOperationException("Incremental dimensioning requires at least one column-bearing grid on each axis.");
            }

            if (!TryGetGridBounds(centroidHorizontal, centroidVertical, out double minX, out double minY, out double maxX, out double maxY))
            {
                throw new InvalidOperationException("Unable to determine grid bounds for incremental dimensioning.");
            }

            var firstColumn = FindColumnAtGridIntersection(columns, xAxes[0], yAxes[0]);
            double startFaceX = firstColumn.MinX;
            double startFaceY = firstColumn.MinY;
            double lastCentroidX = xAxes[xAxes.Count - 1];
            double lastCentroidY = yAxes[yAxes.Count - 1];
            double endFaceX = columns
                .Where(c => ApproxEqual(c.CentroidX, lastCentroidX))
                .Select(c => c.MaxX)
                .DefaultIfEmpty(firstColumn.MaxX)
                .Max();
            double endFaceY = columns
                .Where(c => ApproxEqual(c.CentroidY, lastCentroidY))
                .Select(c => c.MaxY)
                .DefaultIfEmpty(firstColumn.MaxY)
                .Max();

            // Face lines span the centroid bounds for now; NormalizeGridExtents and
            // ApplyGridExtensions later reset their lengths.
            var verticalLines = AddFaceGridLines(centroidVertical, false, startFaceX, endFaceX, minY, maxY);
            var horizontalLines = AddFaceGridLines(centroidHorizontal, true, startFaceY, endFaceY, minX, maxX);
            var verticalAnnotationAxes = BuildAnnotationAxes(xAxes, startFaceX, endFaceX);
            var horizontalAnnotationAxes = BuildAnnotationAxes(yAxes, startFaceY, endFaceY);

            return new IncrementalGridContext
            {
                Horizontals = horizontalLines,
                Verticals = verticalLines,
                Columns = columns,
                CentroidXAxes = xAxes,
                CentroidYAxes = yAxes,
                VerticalAnnotationAxes = verticalAnnotationAxes,
                HorizontalAnnotationAxes = horizontalAnnotationAxes,
                StartFaceX = startFaceX,
                StartFaceY = startFaceY,
                EndFaceX = endFaceX,
                EndFaceY = endFaceY,
                MinX = minX,
                MinY = minY,
                MaxX = maxX,
                MaxY = maxY
            };
        }

        /// <summary>
        /// Keeps lines with at least one hit; a null list yields an empty result.
        /// </summary>
        private static List<GridLine> FilterCentroidGrids(IReadOnlyList<GridLine> lines)
        {
            return (lines ?? Array.Empty<GridLine>()).Where(l => l.Hits != null && l.Hits.Count > 0).ToList();
        }

        /// <summary>
        /// Takes the first column within tolerance of both axes, or else the one with the smallest
        /// |dx| + |dy|. First() needs a non-empty list, which the caller's column check ensures.
        /// </summary>
        private static ColumnPlacement FindColumnAtGridIntersection(
            IReadOnlyList<ColumnPlacement> columns,
            double axisX,
            double axisY)
        {
            var match = columns.Where(c => ApproxEqual(c.CentroidX, axisX) && ApproxEqual(c.CentroidY, axisY)).ToList();
            if (match.Count > 0)
            {
                return match[0];
            }

            return columns.OrderBy(c =>
                    Math.Abs(c.CentroidX - axisX) + Math.Abs(c.CentroidY - axisY))
                .First();
        }

        /// <summary>
        /// Merges the faces with the centroid axes, drops values within tolerance of one already
        /// present, and sorts. Faces −200 and 6200 with axes 0, 3000 and 6000 give [−200, 0, 3000,
        /// 6000, 6200].
        /// </summary>
        private static List<double> BuildAnnotationAxes(
            List<double> centroidAxes,
            double startFace,
            double endFace)
        {
            var axes = new List<double> { startFace };
            foreach (var axis in centroidAxes)
            {
                if (!axes.Any(v => ApproxEqual(v, axis)))
                {
                    axes.Add(axis);
                }
            }

            if (!axes.Any(v => ApproxEqual(v, endFace)))
            {
                axes.Add(endFace);
            }

            axes.Sort();
            return axes;
        }

        /// <summary>
        /// Works on a copy, so the centroid list keeps only real grids. A face line is added only
        /// when no centroid grid already lies on that value, and the end face is skipped when it
        /// equals the start face.
        /// </summary>
        private static List<GridLine> AddFaceGridLines(
            List<GridLine> centroidGrids,
            bool isHorizontal,
            double startFace,
            double endFace,
            double spanMin,
            double spanMax)
        {
            var lines = centroidGrids.ToList();

            if (!centroidGrids.Any(g => ApproxEqual(g.AxisValue, startFace)))
            {
                lines.Add(CreateFaceGridLine(isHorizontal, startFace, spanMin, spanMax, true));
            }

            if (!centroidGrids.Any(g => ApproxEqual(g.AxisValue, endFace)) && !ApproxEqual(startFace, endFace))
            {
                lines.Add(CreateFaceGridLine(isHorizontal, endFace, spanMin, spanMax, false));
            }

            return lines;
        }

        /// <summary>
        /// The empty Hits list makes FilterCentroidGrids reject face lines, so they get no bubbles
        /// or dimensions, only drawn lines and annotations. The start and end flags are always
        /// opposite.
        /// </summary>
        private static GridLine CreateFaceGridLine(
            bool isHorizontal,
            double axisValue,
            double spanMin,
            double spanMax,
            bool isStartFace)
        {
            Line line = isHorizontal
                ? new Line(new Point3d(spanMin, axisValue, 0), new Point3d(spanMax, axisValue, 0))
                : new Line(new Point3d(axisValue, spanMin, 0), new Point3d(axisValue, spanMax, 0));

            return new GridLine
            {
                Line = line,
                IsHorizontal = isHorizontal,
                AxisValue = axisValue,
                Hits = new List<Point3d>(),
                IsStartFace = isStartFace,
                IsEndFace = !isStartFace
            };
        }

        /// <summary>
        /// The box size comes from MeasureAnnotationBox, the stack values from
        /// AssignAnnotationStackLevels and Center from DrawAnnotationPlacements, in that order.
        /// </summary>
        private sealed class AnnotationPlacement
        {
            public double AxisValue { get; set; }
            public AnnotationContent Content { get; set; } = new AnnotationContent();
            public double BoxWidth { get; set; }
            public double BoxHeight { get; set; }
            public int StackLevel { get; set; }
            public double StackOffset { get; set; }
            public Point3d Center { get; set; }
            public double HalfWidth => BoxWidth * 0.5;
            public double HalfHeight => BoxHeight * 0.5;
        }

        private sealed class AnnotationContent
        {
            public List<string> Lines { get; set; } = new List<string>();
            /// <summary>
            /// "\P" is the MText paragraph break, so each entry in Lines renders on its own line.
            /// </summary>
            public string DisplayText => string.Join("\\P", Lines);
            public int LineCount => Lines.Count;
        }

        /// <summary>
        /// Vertical-grid notes stack upward from the plan top; horizontal-grid notes stack
        /// rightward from the plan's right edge.
        /// </summary>
        private enum AnnotationBoxPlacement
        {
            AboveGridTop,
            RightOfGridEnd
        }

        private static void AddIncrementalAnnotations(
            Transaction tr,
            BlockTableRecord btr,
            Database db,
            ObjectId layerId,
            double textHeight,
            IncrementalGridContext ctx,
            GridLayoutMetrics layout)
        {
            // Notes use three quarters of the main text height, never below 0.8.
            double annotationTextHeight = Math.Max(textHeight * 0.75, 0.8);

            var verticalPlacements = BuildAnnotationPlacements(
                tr,
                btr,
                db,
                layerId,
                ctx.VerticalAnnotationAxes,
                axis =>
                {
                    // Distances are measured from the start face, so the start face reads 0.00 and
                    // the end face shows the total run.
                    double distance = axis - ctx.StartFaceX;
                    return BuildVerticalAnnotationContent(ctx, axis, distance);
                },
                annotationTextHeight,
                AnnotationBoxPlacement.AboveGridTop);

            DrawAnnotationPlacements(
                tr,
                btr,
                db,
                layerId,
                verticalPlacements,
                annotationTextHeight,
                AnnotationBoxPlacement.AboveGridTop,
                layout);

            var horizontalPlacements = BuildAnnotationPlacements(
                tr,
                btr,
                db,
                layerId,
                ctx.HorizontalAnnotationAxes,
                axis =>
                {
                    double distance = axis - ctx.StartFaceY;
                    return BuildHorizontalAnnotationContent(ctx, axis, distance);
                },
                annotationTextHeight,
                AnnotationBoxPlacement.RightOfGridEnd);

            DrawAnnotationPlacements(
                tr,
                btr,
                db,
                layerId,
                horizontalPlacements,
                annotationTextHeight,
                AnnotationBoxPlacement.RightOfGridEnd,
                layout);
        }

        /// <summary>
        /// Each box is anchored on the plan's top edge at its axis X, or on the plan's right edge
        /// at its axis Y, then shifted by its stack offset. Only stacked boxes, those with level
        /// above zero, get a leader to the box before them, so a run of stacked boxes forms a chain
        /// back to its level-zero box.
        /// </summary>
        private static void DrawAnnotationPlacements(
            Transaction tr,
            BlockTableRecord btr,
            Database db,
            ObjectId layerId,
            List<AnnotationPlacement> placements,
            double textHeight,
            AnnotationBoxPlacement boxPlacement,
            GridLayoutMetrics layout)
        {
            foreach (var placement in placements)
            {
                var stackBase = boxPlacement == AnnotationBoxPlacement.AboveGridTop
                    ? new Point3d(placement.AxisValue, layout.PlanMaxY, 0)
                    : new Point3d(layout.PlanMaxX, placement.AxisValue, 0);
                placement.Center = ComputeAnnotationCenter(stackBase, placement, boxPlacement);
                AddAnnotationBox(tr, btr, db, layerId, placement, textHeight);
            }

            for (int i = 1; i < placements.Count; i++)
            {
                var current = placements[i];
                if (current.StackLevel == 0) continue;
                AddChainedAnnotationLeader(
                    tr,
                    btr,
                    layerId,
                    placements[i - 1],
                    current,
                    boxPlacement);
            }
        }

        /// <summary>
        /// The box's near edge sits on the anchor plus StackOffset. A box 4 high with offset 0 is
        /// centred 2 above PlanMaxY; the same box with offset 5.75 is centred 7.75 above it.
        /// </summary>
        private static Point3d ComputeAnnotationCenter(
            Point3d anchor,
            AnnotationPlacement placement,
            AnnotationBoxPlacement boxPlacement)
        {
            return boxPlacement == AnnotationBoxPlacement.AboveGridTop
                ? new Point3d(
                    anchor.X,
                    anchor.Y + placement.HalfHeight + placement.StackOffset,
                    0)
                : new Point3d(
                    anchor.X + placement.HalfWidth + placement.StackOffset,
                    anchor.Y,
                    0);
        }

        /// <summary>
        /// Joins the far edge of the previous box to the near edge of the current one. When the two
        /// attach points are not in line, it draws an L of two segments through the elbow. For
        /// boxes above the grid the path runs along the previous box's X, then across at the
        /// current box's bottom; for boxes to the right it runs across first, then along the
        /// current box's X.
        /// </summary>
        private static void AddChainedAnnotationLeader(
            Transaction tr,
            BlockTableRecord btr,
            ObjectId layerId,
            AnnotationPlacement previous,
            AnnotationPlacement current,
            AnnotationBoxPlacement boxPlacement)
        {
            Point3d previousAttach;
            Point3d currentAttach;
            bool aligned;
            Point3d cornerElbow;
            if (boxPlacement == AnnotationBoxPlacement.AboveGridTop)
            {
                previousAttach = new Point3d(
                    previous.Center.X,
                    previous.Center.Y + previous.HalfHeight,
                    0);
                currentAttach = new Point3d(
                    current.Center.X,
                    current.Center.Y - current.HalfHeight,
                    0);
                aligned = Math.Abs(previousAttach.X - currentAttach.X) <= 0.000001;
                cornerElbow = new Point3d(previousAttach.X, currentAttach.Y, 0);
            }
            else
            {
                previousAttach = new Point3d(
                    previous.Center.X + previous.HalfWidth,
                    previous.Center.Y,
                    0);
                currentAttach = new Point3d(
                    current.Center.X - current.HalfWidth,
                    current.Center.Y,
                    0);
                aligned = Math.Abs(previousAttach.Y - currentAttach.Y) <= 0.000001;
                cornerElbow = new Point3d(currentAttach.X, previousAttach.Y, 0);
            }

            if (aligned)
            {
                AddAnnotationLeader(tr, btr, layerId, previousAttach, currentAttach);
                return;
            }

            AddAnnotationLeader(tr, btr, layerId, previousAttach, cornerElbow);
            AddAnnotationLeader(tr, btr, layerId, cornerElbow, currentAttach);
        }

        /// <summary>
        /// Boxes are measured in the order of the axes. Stacking compares each box only with its
        /// predecessor, so the axes must already be sorted, as BuildAnnotationAxes leaves them.
        /// </summary>
        private static List<AnnotationPlacement> BuildAnnotationPlacements(
            Transaction tr,
            BlockTableRecord btr,
            Database db,
            ObjectId layerId,
            IReadOnlyList<double> axes,
            Func<double, AnnotationContent> contentBuilder,
            double textHeight,
            AnnotationBoxPlacement boxPlacement)
        {
            var placements = axes.Select(axis =>
            {
                var content = contentBuilder(axis);
                var (boxWidth, boxHeight) = MeasureAnnotationBox(tr, btr, db, layerId, content, textHeight);
                return new AnnotationPlacement
                {
                    AxisValue = axis,
                    Content = content,
                    BoxWidth = boxWidth,
                    BoxHeight = boxHeight
                };
            }).ToList();

            AssignAnnotationStackLevels(placements, textHeight, boxPlacement);
            return placements;
        }

        /// <summary>
        /// When consecutive boxes would overlap along the grid direction, the current box moves one
        /// level further out. Example above the grid, text height 1.875, boxes 10 wide and 5 high
        /// on axes 0 and 6: the required gap is 10 + 0.5625 = 10.5625, which is more than 6. The
        /// second box therefore goes to level 1 with offset 0 + 5 + 0.75 = 5.75. A box clear of its
        /// predecessor drops back to level 0.
        /// </summary>
        private static void AssignAnnotationStackLevels(
            List<AnnotationPlacement> placements,
            double textHeight,
            AnnotationBoxPlacement boxPlacement)
        {
            if (placements.Count == 0) return;

            double stackGap = textHeight * 0.4;
            // Right-of-grid boxes sit along Y, so their height governs the spacing and their width
            // governs the stacking depth; above-grid boxes use the reverse.
            bool usesHeightForAxisSpacing = boxPlacement == AnnotationBoxPlacement.RightOfGridEnd;

            placements[0].StackLevel = 0;
            placements[0].StackOffset = 0;

            for (int i = 1; i < placements.Count; i++)
            {
                var previous = placements[i - 1];
                var current = placements[i];
                double axisDistance = Math.Abs(current.AxisValue - previous.AxisValue);
                double previousExtent = usesHeightForAxisSpacing
                    ? previous.BoxHeight
                    : previous.BoxWidth;
                double currentExtent = usesHeightForAxisSpacing
                    ? current.BoxHeight
                    : current.BoxWidth;
                double minMiddleGap = (previousExtent + currentExtent) * 0.5 + textHeight * 0.3;

                if (axisDistance < minMiddleGap)
                {
                    double previousDepth = usesHeightForAxisSpacing
                        ? previous.BoxWidth
                        : previous.BoxHeight;
                    current.StackLevel = previous.StackLevel + 1;
                    current.StackOffset = previous.StackOffset + previousDepth + stackGap;
                }
                else
                {
                    current.StackLevel = 0;
                    current.StackOffset = 0;
                }
            }
        }

        private static AnnotationContent BuildVerticalAnnotationContent(
            IncrementalGridContext ctx,
            double axisX,
            double distance)
        {
            // The face checks come first, so an axis that coincides with a face shows the face
            // label and no column names.
            if (ApproxEqual(axisX, ctx.StartFaceX))
            {
                return BuildFaceAnnotationContent(0);
            }

            if (ApproxEqual(axisX, ctx.EndFaceX))
            {
                return BuildFaceAnnotationContent(distance, isEndFace: true);
            }

            var names = GetColumnNamesOnVerticalLine(ctx, axisX);
            return BuildAnnotationContent(distance, names);
        }

        private static AnnotationContent BuildHorizontalAnnotationContent(
            IncrementalGridContext ctx,
            double axisY,
            double distance)
        {
            if (ApproxEqual(axisY, ctx.StartFaceY))
            {
                return BuildFaceAnnotationContent(0);
            }

            if (ApproxEqual(axisY, ctx.EndFaceY))
            {
                return BuildFaceAnnotationContent(distance, isEndFace: true);
            }

            var names = GetColumnNamesOnHorizontalLine(ctx, axisY);
            return BuildAnnotationContent(distance, names);
        }

        /// <summary>
        /// Two lines, for example "0.00 |" then "START FACE".
        /// </summary>
        private static AnnotationContent BuildFaceAnnotationContent(double distance, bool isEndFace = false)
        {
            return new AnnotationContent
            {
                Lines =
                {
                    FormatDistance(distance) + " |",
                    isEndFace ? "END FACE" : "START FACE"
                }
            };
        }

        /// <summary>
        /// No names gives the distance alone, one name gives "3000.00 | B1" on one line, and more
        /// names give a "3000.00 |" header followed by the names in groups of four.
        /// </summary>
        private static AnnotationContent BuildAnnotationContent(double distance, List<string> names)
        {
            var content = new AnnotationContent();
            if (names.Count == 0)
            {
                content.Lines.Add(FormatDistance(distance));
                return content;
            }

            if (names.Count == 1)
            {
                content.Lines.Add($"{FormatDistance(distance)} | {names[0]}");
                return content;
            }

            content.Lines.Add(FormatDistance(distance) + " |");
            foreach (var line in SplitColumnNamesIntoLines(names))
            {
                content.Lines.Add(line);
            }

            return content;
        }

        /// <summary>
        /// Each line except the last ends with a comma. Six names give "A1, A2, A3, A4," and "A5,
        /// A6".
        /// </summary>
        private static IEnumerable<string> SplitColumnNamesIntoLines(
            IReadOnlyList<string> names,
            int maxPerLine = 4)
        {
            for (int i = 0; i < names.Count; i += maxPerLine)
            {
                var chunk = names.Skip(i).Take(maxPerLine).ToList();
                string line = string.Join(", ", chunk);
                if (i + maxPerLine < names.Count)
                {
                    line += ",";
                }

                yield return line;
            }
        }

        /// <summary>
        /// Duplicate names are merged case-insensitively. The ordering is by string, so "A10" sorts
        /// before "A2".
        /// </summary>
        private static List<string> GetColumnNamesOnVerticalLine(
            IncrementalGridContext ctx,
            double axisX)
        {
            return ctx.Columns
                .Where(c => ApproxEqual(c.CentroidX, axisX))
                .Select(c => BuildColumnName(c, ctx.CentroidXAxes, ctx.CentroidYAxes))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static List<string> GetColumnNamesOnHorizontalLine(
            IncrementalGridContext ctx,
            double axisY)
        {
            return ctx.Columns
                .Where(c => ApproxEqual(c.CentroidY, axisY))
                .Select(c => BuildColumnName(c, ctx.CentroidXAxes, ctx.CentroidYAxes))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The letter comes from the nearest centroid X axis and the number from the nearest
        /// centroid Y axis: a column on the second X axis and the third Y axis is "B3". These are
        /// the same filtered axes that give the incremental bubble labels, so names match bubbles.
        /// </summary>
        private static string BuildColumnName(
            ColumnPlacement column,
            IReadOnlyList<double> xAxes,
            IReadOnlyList<double> yAxes)
        {
            int xIndex = FindNearestAxisIndex(column.CentroidX, xAxes);
            int yIndex = FindNearestAxisIndex(column.CentroidY, yAxes);
            string alpha = ToExcelStyleLabel(xIndex);
            int numeric = yIndex + 1;
            return $"{alpha}{numeric}";
        }

        /// <summary>
        /// Ties go to the lower index because the comparison is strict; an empty list returns 0.
        /// </summary>
        private static int FindNearestAxisIndex(double value, IReadOnlyList<double> axes)
        {
            int bestIndex = 0;
            double best = double.MaxValue;
            for (int i = 0; i < axes.Count; i++)
            {
                double dist = Math.Abs(axes[i] - value);
                if (dist < best)
                {
                    best = dist;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        private static string FormatDistance(double distance)
        {
            // Invariant culture keeps the decimal point as '.', with no thousands separator, so
            // 6400 prints as "6400.00".
            return distance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static double AnnotationPadding(double textHeight)
        {
            return textHeight * 0.75;
        }

        private static MText CreateAnnotationMText(
            Database db,
            ObjectId layerId,
            AnnotationContent content,
            double textHeight,
            Point3d location,
            AttachmentPoint attachment)
        {
            // Width 0 turns off MText word wrap, so only the "\P" breaks split lines.
            var text = new MText
            {
                Contents = content.DisplayText,
                TextHeight = textHeight
            };

            text.Attachment = attachment;
            text.Location = location;
            text.Width = 0;
            text.LineSpacingStyle = LineSpacingStyle.AtLeast;
            text.LineSpacingFactor = 1.05;
            text.SetDatabaseDefaults(db);
            // Set after SetDatabaseDefaults, which resets the layer to the current one.
            text.LayerId = layerId;
            return text;
        }

        /// <summary>
        /// The text is appended and registered so its GeometricExtents can be read, then erased,
        /// and only the measured size is kept. Padding is added on every side, with floors of three
        /// text heights wide and two high. With text height 1.875 and extents of 12 by 1.875, the
        /// box is 14.8125 by max(4.6875, 3.75) = 4.6875.
        /// </summary>
        private static (double width, double height) MeasureAnnotationBox(
            Transaction tr,
            BlockTableRecord btr,
            Database db,
            ObjectId layerId,
            AnnotationContent content,
            double textHeight)
        {
            double padding = AnnotationPadding(textHeight);
            var text = CreateAnnotationMText(
                db,
                layerId,
                content,
                textHeight,
                Point3d.Origin,
                AttachmentPoint.TopLeft);

            btr.AppendEntity(text);
            tr.AddNewlyCreatedDBObject(text, true);

            var extents = text.GeometricExtents;
            text.Erase();

            double textWidth = extents.MaxPoint.X - extents.MinPoint.X;
            double textHeightActual = extents.MaxPoint.Y - extents.MinPoint.Y;
            double width = Math.Max(textWidth + padding * 2, textHeight * 3);
            double height = Math.Max(textHeightActual + padding * 2, textHeight * 2);
            return (width, height);
        }

        /// <summary>
        /// Closed rectangle around Center, with vertices from the bottom-left going
        /// counterclockwise. The text is centred on the same point through MiddleCenter attachment.
        /// </summary>
        private static void AddAnnotationBox(
            Transaction tr,
            BlockTableRecord btr,
            Database db,
            ObjectId layerId,
            AnnotationPlacement placement,
            double textHeight)
        {
            Point3d center = placement.Center;
            double halfWidth = placement.HalfWidth;
            double halfHeight = placement.HalfHeight;

            var boxPolyline = new Autodesk.AutoCAD.DatabaseServices.Polyline(4)
            {
                Closed = true
            };

            boxPolyline.AddVertexAt(0, new Autodesk.AutoCAD.Geometry.Point2d(center.X - halfWidth, center.Y - halfHeight), 0, 0, 0);
            boxPolyline.AddVertexAt(1, new Autodesk.AutoCAD.Geometry.Point2d(center.X + halfWidth, center.Y - halfHeight), 0, 0, 0);
            boxPolyline.AddVertexAt(2, new Autodesk.AutoCAD.Geometry.Point2d(center.X + halfWidth, center.Y + halfHeight), 0, 0, 0);
            boxPolyline.AddVertexAt(3, new Autodesk.AutoCAD.Geometry.Point2d(center.X - halfWidth, center.Y + halfHeight), 0, 0, 0);

            boxPolyline.SetDatabaseDefaults();
            boxPolyline.LayerId = layerId;
            btr.AppendEntity(boxPolyline);
            tr.AddNewlyCreatedDBObject(boxPolyline, true);

            var mText = CreateAnnotationMText(
                db,
                layerId,
                placement.Content,
                textHeight,
                center,
                AttachmentPoint.MiddleCenter);

            btr.AppendEntity(mText);
            tr.AddNewlyCreatedDBObject(mText, true);
        }

        private static void AddAnnotationLeader(
            Transaction tr,
            BlockTableRecord btr,
            ObjectId layerId,
            Point3d start,
            Point3d end)
        {
            // A leader is a plain line on the annotation layer, with no arrowhead.
            var leader = new Autodesk.AutoCAD.DatabaseServices.Line(start, end);

            leader.SetDatabaseDefaults();
            leader.LayerId = layerId;
            btr.AppendEntity(leader);
            tr.AddNewlyCreatedDBObject(leader, true);
        }

        /// <summary>
        /// The caller's Line entities themselves are appended here, horizontals first, after the
        /// extension step has set their final endpoints.
        /// </summary>
        private static void AddGridLines(
            Transaction tr,
            Database db,
            BlockTableRecord btr,
            IReadOnlyList<GridLine> horizontals,
            IReadOnlyList<GridLine> verticals,
            ObjectId gridLayerId,
            ObjectId gridLinetypeId)
        {
            foreach (var entry in horizontals)
            {
                var line = entry.Line;
                line.LayerId = gridLayerId;
                ApplyGridLinetype(line, db, gridLinetypeId);
                btr.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
            }

            foreach (var entry in verticals)
            {
                var line = entry.Line;
                line.LayerId = gridLayerId;
                ApplyGridLinetype(line, db, gridLinetypeId);
                btr.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
            }
        }

        /// <summary>
        /// A null id or the Continuous linetype leaves the line's existing linetype untouched.
        /// </summary>
        private static void ApplyGridLinetype(Line line, Database db, ObjectId gridLinetypeId)
        {
            if (line == null || gridLinetypeId.IsNull)
            {
                return;
            }

            if (gridLinetypeId == db.ContinuousLinetype)
            {
                return;
            }

            line.LinetypeId = gridLinetypeId;
        }

        private static void AddDimensions(
            Transaction tr,
            BlockTableRecord btr,
            IReadOnlyList<GridLine> horizontals,
            IReadOnlyList<GridLine> verticals,
            ObjectId dimLayerId,
            ObjectId dimStyleId,
            double textHeight,
            string unitsSuffix,
            GridLayoutMetrics layout)
        {
            // Uses the same line selection as BuildLayoutMetrics, so the number of rows drawn
            // matches the stack depth reserved there.
            IReadOnlyList<GridLine> horizontalDimLines = layout.IncrementalLayout
                ? FilterCentroidGrids(verticals)
                : verticals;
            IReadOnlyList<GridLine> verticalDimLines = layout.IncrementalLayout
                ? FilterCentroidGrids(horizontals)
                : horizontals;

            AddHorizontalCenterLineDimensions(
                tr,
                btr,
                horizontalDimLines,
                dimLayerId,
                dimStyleId,
                textHeight,
                layout,
                unitsSuffix);
            AddVerticalCenterLineDimensions(
                tr,
                btr,
                verticalDimLines,
                dimLayerId,
                dimStyleId,
                textHeight,
                layout,
                unitsSuffix);
        }

        /// <summary>
        /// No bubbles are drawn unless both directions have axes. In incremental layout, X axes get
        /// letters and Y axes numbers, matching BuildColumnName. In standard layout the direction
        /// with more axes gets numbers, and a tie gives numbers along X: five X axes and three Y
        /// axes give X labels 1 to 5 and Y labels A to C.
        /// </summary>
        private static void AddGridBubbleLabels(
            Transaction tr,
            BlockTableRecord btr,
            ObjectId bubbleLayerId,
            double textHeight,
            GridLayoutMetrics layout,
            IReadOnlyList<GridLine> horizontals,
            IReadOnlyList<GridLine> verticals)
        {
            IReadOnlyList<GridLine> horizontalDimLines = layout.IncrementalLayout
                ? FilterCentroidGrids(verticals)
                : verticals;
            IReadOnlyList<GridLine> verticalDimLines = layout.IncrementalLayout
                ? FilterCentroidGrids(horizontals)
                : horizontals;

            var horizontalAxes = GetAxisValuesForDimensions(horizontalDimLines)
                .OrderBy(v => v)
                .ToList();
            var verticalAxes = GetAxisValuesForDimensions(verticalDimLines)
                .OrderBy(v => v)
                .ToList();

            if (horizontalAxes.Count == 0 || verticalAxes.Count == 0)
            {
                return;
            }

            List<string> horizontalLabels;
            List<string> verticalLabels;
            if (layout.IncrementalLayout)
            {
                horizontalLabels = BuildAlphabeticLabels(horizontalAxes.Count);
                verticalLabels = BuildNumericLabels(verticalAxes.Count);
            }
            else
            {
                var longer = horizontalAxes.Count >= verticalAxes.Count;
                horizontalLabels = longer
                    ? BuildNumericLabels(horizontalAxes.Count)
                    : BuildAlphabeticLabels(horizontalAxes.Count);
                verticalLabels = longer
                    ? BuildAlphabeticLabels(verticalAxes.Count)
                    : BuildNumericLabels(verticalAxes.Count);
            }

            double radius = layout.BubbleRadius;
            // Bubble text is 0.9 of the text height, never below 0.8.
            double labelHeight = Math.Max(textHeight * 0.9, 0.8);

            if (layout.IncrementalLayout)
            {
                for (int i = 0; i < horizontalAxes.Count; i++)
                {
                    var bottomCenter = new Point3d(horizontalAxes[i], layout.BottomBubbleCenterY, 0);
                    AddBubble(tr, btr, bubbleLayerId, bottomCenter, radius, horizontalLabels[i], labelHeight);
                }
            }
            else
            {
                for (int i = 0; i < horizontalAxes.Count; i++)
                {
                    var topCenter = new Point3d(horizontalAxes[i], layout.TopBubbleCenterY, 0);
                    AddBubble(tr, btr, bubbleLayerId, topCenter, radius, horizontalLabels[i], labelHeight);
                }
            }

            for (int i = 0; i < verticalAxes.Count; i++)
            {
                var leftCenter = new Point3d(layout.LeftBubbleCenterX, verticalAxes[i], 0);
                AddBubble(tr, btr, bubbleLayerId, leftCenter, radius, verticalLabels[i], labelHeight);
            }
        }

        private static void AddBubble(
            Transaction tr,
            BlockTableRecord btr,
            ObjectId layerId,
            Point3d center,
            double radius,
            string label,
            double labelHeight)
        {
            var circle = new Circle(center, Vector3d.ZAxis, radius);
            circle.SetDatabaseDefaults();
            circle.LayerId = layerId;
            btr.AppendEntity(circle);
            tr.AddNewlyCreatedDBObject(circle, true);

            var text = new DBText
            {
                Position = center,
                Height = labelHeight,
                TextString = label,
                HorizontalMode = TextHorizontalMode.TextCenter,
                VerticalMode = TextVerticalMode.TextVerticalMid,
                AlignmentPoint = center
            };
            text.SetDatabaseDefaults();
            text.LayerId = layerId;
            // With centred justification DBText is placed by AlignmentPoint; AdjustAlignment
            // recomputes Position from it against this database.
            text.AdjustAlignment(btr.Database);
            btr.AppendEntity(text);
            tr.AddNewlyCreatedDBObject(text, true);
        }

        /// <summary>
        /// Labels run from "1" to count; a count of 0 gives an empty list.
        /// </summary>
        private static List<string> BuildNumericLabels(int count)
        {
            var labels = new List<string>(count);
            for (int i = 1; i <= count; i++)
            {
                labels.Add(i.ToString());
            }
            return labels;
        }

        private static List<string> BuildAlphabeticLabels(int count)
        {
            var labels = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                labels.Add(ToExcelStyleLabel(i));
            }
            return labels;
        }

        /// <summary>
        /// Bijective base-26, where subtracting 1 before each digit removes a zero letter: index 0
        /// gives "A", 25 gives "Z", 26 gives "AA" and 27 gives "AB". The digits are pushed
        /// least-significant first, and the stack's array comes out most-significant first.
        /// </summary>
        private static string ToExcelStyleLabel(int indexZeroBased)
        {
            int value = indexZeroBased + 1;
            var chars = new Stack<char>();

            while (value > 0)
            {
                value -= 1;
                chars.Push((char)('A' + (value % 26)));
                value /= 26;
            }

            return new string(chars.ToArray());
        }

        /// <summary>
        /// One dimension per pair of neighbouring axes, with extension points on
        /// HorizontalExtensionLineY and the dimension line at the chained row. An overall dimension
        /// is added on its own row only when there are three or more axes. Axes 0, 3000 and 7000
        /// give 3000 and 4000, then 7000 overall; fewer than two axes draw nothing.
        /// </summary>
        private static void AddHorizontalCenterLineDimensions(
            Transaction tr,
            BlockTableRecord btr,
            IReadOnlyList<GridLine> verticals,
            ObjectId dimLayerId,
            ObjectId dimStyleId,
            double textHeight,
            GridLayoutMetrics layout,
            string unitsSuffix)
        {
            var axisValues = GetAxisValuesForDimensions(verticals);
            if (axisValues.Count < 2) return;

            double extensionLineY = layout.HorizontalExtensionLineY;
            double chainedDimY = layout.HorizontalChainedDimY;
            double overallDimY = layout.HorizontalOverallDimY;

            for (int i = 0; i < axisValues.Count - 1; i++)
            {
                double x1 = axisValues[i];
                double x2 = axisValues[i + 1];
                AddAlignedDimension(
                    tr,
                    btr,
                    dimLayerId,
                    dimStyleId,
                    new Point3d(x1, extensionLineY, 0),
                    new Point3d(x2, extensionLineY, 0),
                    new Point3d(x1, chainedDimY, 0),
                    unitsSuffix);
            }

            if (axisValues.Count > 2)
            {
                AddAlignedDimension(
                    tr,
                    btr,
                    dimLayerId,
                    dimStyleId,
                    new Point3d(axisValues.First(), extensionLineY, 0),
                    new Point3d(axisValues.Last(), extensionLineY, 0),
                    new Point3d(axisValues.First(), overallDimY, 0),
                    unitsSuffix);
            }
        }

        /// <summary>
        /// Mirror of the horizontal case along Y, using the vertical extension X and the chained
        /// and overall X positions.
        /// </summary>
        private static void AddVerticalCenterLineDimensions(
            Transaction tr,
            BlockTableRecord btr,
            IReadOnlyList<GridLine> horizontals,
            ObjectId dimLayerId,
            ObjectId dimStyleId,
            double textHeight,
            GridLayoutMetrics layout,
            string unitsSuffix)
        {
            var axisValues = GetAxisValuesForDimensions(horizontals);
            if (axisValues.Count < 2) return;

            double extensionLineX = layout.VerticalExtensionLineX;
            double chainedDimX = layout.VerticalChainedDimX;
            double overallDimX = layout.VerticalOverallDimX;

            for (int i = 0; i < axisValues.Count - 1; i++)
            {
                double y1 = axisValues[i];
                double y2 = axisValues[i + 1];
                AddAlignedDimension(
                    tr,
                    btr,
                    dimLayerId,
                    dimStyleId,
                    new Point3d(extensionLineX, y1, 0),
                    new Point3d(extensionLineX, y2, 0),
                    new Point3d(chainedDimX, y1, 0),
                    unitsSuffix);
            }

            if (axisValues.Count > 2)
            {
                AddAlignedDimension(
                    tr,
                    btr,
                    dimLayerId,
                    dimStyleId,
                    new Point3d(extensionLineX, axisValues.First(), 0),
                    new Point3d(extensionLineX, axisValues.Last(), 0),
                    new Point3d(overallDimX, axisValues.First(), 0),
                    unitsSuffix);
            }
        }

        /// <summary>
        /// textHeight 0.5 gives max(4, 2) = 4, and textHeight 2.5 gives max(4, 10) = 10.
        /// </summary>
        private static double CalculateDimensionOffset(double textHeight)
        {
            return Math.Max(DefaultDimensionOffset, textHeight * 4.0);
        }

        /// <summary>
        /// Counts the dimensions without drawing, using the same merge and spacing filter but no
        /// centroid filter. Four vertical axes and two horizontal axes give (3, 1, 1).
        /// </summary>
        public static (int columnSpacingDims, int rowSpacingDims, int overallDims) GetDimensionStats(
            IReadOnlyList<GridLine> horizontals,
            IReadOnlyList<GridLine> verticals)
        {
            var verticalAxes = GetAxisValuesForDimensions(verticals);
            var horizontalAxes = GetAxisValuesForDimensions(horizontals);
            int columnSpacing = Math.Max(0, verticalAxes.Count - 1);
            int rowSpacing = Math.Max(0, horizontalAxes.Count - 1);
            int overall = (verticalAxes.Count > 2 ? 1 : 0) + (horizontalAxes.Count > 2 ? 1 : 0);
            return (columnSpacing, rowSpacing, overall);
        }

        private static void AddAlignedDimension(
            Transaction tr,
            BlockTableRecord btr,
            ObjectId dimLayerId,
            ObjectId dimStyleId,
            Point3d xLine1,
            Point3d xLine2,
            Point3d dimLinePoint,
            string unitsSuffix = "")
        {
            // DimLinePoint sets where the dimension line lies; the two XLine points are the
            // measured ends.
            var dim = new AlignedDimension
            {
                XLine1Point = xLine1,
                XLine2Point = xLine2,
                DimLinePoint = dimLinePoint
            };

            dim.SetDatabaseDefaults();
            // Style and layer go after SetDatabaseDefaults, which resets them to the current ones.
            dim.DimensionStyle = dimStyleId;
            dim.LayerId = dimLayerId;

            // "<>" stands for the measured value in dimension text, so a suffix of " mm " renders
            // as the value followed by "mm". A blank or whitespace-only suffix keeps the default
            // text.
            if (!string.IsNullOrWhiteSpace(unitsSuffix))
            {
                string normalized = unitsSuffix.Trim();
                dim.DimensionText = "<> " + normalized;
            }

            btr.AppendEntity(dim);
            tr.AddNewlyCreatedDBObject(dim, true);
        }

        /// <summary>
        /// Bounds are the union of all line endpoints. The method returns false for empty input,
        /// and also when every Line is null, because the minimums then stay above the maximums.
        /// </summary>
        private static bool TryGetGridBounds(
            IReadOnlyList<GridLine> horizontals,
            IReadOnlyList<GridLine> verticals,
            out double minX,
            out double minY,
            out double maxX,
            out double maxY)
        {
            var all = (horizontals ?? Array.Empty<GridLine>())
                .Concat(verticals ?? Array.Empty<GridLine>())
                .ToList();

            if (all.Count == 0)
            {
                minX = minY = maxX = maxY = 0;
                return false;
            }

            minX = double.MaxValue;
            minY = double.MaxValue;
            maxX = double.MinValue;
            maxY = double.MinValue;

            foreach (var gl in all)
            {
                if (gl?.Line == null) continue;
                var p1 = gl.Line.StartPoint;
                var p2 = gl.Line.EndPoint;
                minX = Math.Min(minX, Math.Min(p1.X, p2.X));
                minY = Math.Min(minY, Math.Min(p1.Y, p2.Y));
                maxX = Math.Max(maxX, Math.Max(p1.X, p2.X));
                maxY = Math.Max(maxY, Math.Max(p1.Y, p2.Y));
            }

            return minX <= maxX && minY <= maxY;
        }

        /// <summary>
        /// Each value is compared with the last value kept, not the first of its run: 10.0, 10.0008
        /// and 10.0016 keep 10.0 and 10.0016.
        /// </summary>
        private static List<double> GetSortedDistinctAxisValues(IReadOnlyList<GridLine> lines)
        {
            var sorted = (lines ?? Array.Empty<GridLine>())
                .Select(l => l.AxisValue)
                .OrderBy(v => v)
                .ToList();

            if (sorted.Count == 0) return sorted;

            var distinct = new List<double> { sorted[0] };
            for (int i = 1; i < sorted.Count; i++)
            {
                if (Math.Abs(sorted[i] - distinct[distinct.Count - 1]) > AxisMatchTolerance)
                    distinct.Add(sorted[i]);
            }

            return distinct;
        }

        private static List<double> GetAxisValuesForDimensions(IReadOnlyList<GridLine> lines)
        {
            var raw = GetSortedDistinctAxisValues(lines);
            return FilterAxesToMajorSpacing(raw);
        }

        /// <summary>
        /// Drops axes lying closer than a cluster radius to the last kept axis. The radius is a
        /// fifth of the median gap, or half a percent of the full span if that is larger. Example
        /// 0, 100, 3000, 6000, 9000: the gaps 100, 2900, 3000 and 3000 have median 2950, so the
        /// radius is max(590, 45) = 590. Axis 100 is dropped and [0, 3000, 6000, 9000] remains. In
        /// a close pair the lower value is kept, and if fewer than two survive the outermost pair
        /// is returned.
        /// </summary>
        private static List<double> FilterAxesToMajorSpacing(List<double> sorted)
        {
            if (sorted.Count < 2) return sorted;

            var gaps = new List<double>(sorted.Count - 1);
            for (int i = 0; i < sorted.Count - 1; i++)
                gaps.Add(sorted[i + 1] - sorted[i]);

            double typicalGap = Median(gaps);
            double clusterRadius = Math.Max(typicalGap * 0.2, (sorted[sorted.Count - 1] - sorted[0]) * 0.005);

            var filtered = new List<double> { sorted[0] };
            for (int i = 1; i < sorted.Count; i++)
            {
                double delta = sorted[i] - filtered[filtered.Count - 1];
                if (delta >= clusterRadius)
                    filtered.Add(sorted[i]);
            }

            if (filtered.Count >= 2) return filtered;
            if (sorted.Count >= 2) return new List<double> { sorted[0], sorted[sorted.Count - 1] };
            return sorted;
        }

        private static double Median(IReadOnlyList<double> values)
        {
            // An empty list yields 0. An even count averages the two middle values, so gaps 100,
            // 2900, 3000, 3000 give 2950.
            if (values == null || values.Count == 0) return 0;

            var sorted = values.OrderBy(v => v).ToList();
            int mid = sorted.Count / 2;
            return (sorted.Count % 2) == 1
                ? sorted[mid]
                : (sorted[mid - 1] + sorted[mid]) * 0.5;
        }

        private static bool ApproxEqual(double a, double b)
        {
            // Inclusive: a difference of exactly 0.001 still counts as equal.
            return Math.Abs(a - b) <= AxisMatchTolerance;
        }
    }
}
