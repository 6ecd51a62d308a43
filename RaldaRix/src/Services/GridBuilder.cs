/*
 * Turns detected column centers and bounding boxes into a set of axis grid lines. BuildGrid
 * derives a clustering tolerance from the average column size. It then groups the sorted center Y
 * values into rows and the center X values into columns. For each group it emits one line spanning
 * its member columns' extents plus a margin. CalculateExtendMargin can supply that margin from
 * column size and text height, and GetGridStats only counts the results. Nothing is stored between
 * calls; the tolerance constants are the only shared values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    /// <summary>
    /// 网格构建服务：根据识别出的柱子生成轴网（横向和纵向网格线）
    /// </summary>
    public static class GridBuilder
    {
        /// <summary>
        /// 聚类容差（米）
        /// 用于确定哪些坐标值属于同一轴线
        /// </summary>
        private const double DefaultTolerance = 0.5;

        /// <summary>
        /// 最小容差（米）
        /// </summary>
        private const double MinTolerance = 0.1;

        /// <summary>
        /// 最大容差（米）
        /// </summary>
        private const double MaxTolerance = 5.0;

        /// <summary>
        /// 构建轴网：横向和纵向网格线
        /// </summary>
        /// <param name="columns">柱子列表，每个元素包含圆心位置和边界范围</param>
        /// <param name="extendMargin">网格线延伸边距（米）</param>
        /// <returns>(横向网格线列表, 纵向网格线列表)</returns>
        public static (IReadOnlyList<GridLine> horizontals, IReadOnlyList<GridLine> verticals) BuildGrid(
            IReadOnlyList<(Point3d center, Extents3d extents)> columns,
            double extendMargin)
        {
            // Empty input returns two empty lists before any tolerance or clustering work.
            if (columns.Count == 0)
            {
                return (new List<GridLine>(), new List<GridLine>());
            }

            // 计算聚类容差：基于柱子尺寸自动估算
            // 使用平均柱子尺寸的1/3作为容差，确保同行/列的柱子都被正确聚类
            double tolerance = CalculateTolerance(columns);

            // 聚类到行（按Y坐标）：同一轴线上的柱子Y坐标相同
            var rowClusters = ClusterByCoordinate(
                columns.Select(c => c.center.Y).ToList(),
                tolerance);

            // 聚类到列（按X坐标）：同一轴线上的柱子X坐标相同
            var colClusters = ClusterByCoordinate(
                columns.Select(c => c.center.X).ToList(),
                tolerance);

            // 生成横向网格线（水平线，沿X轴方向，位于不同Y值处）
            var horizontals = BuildHorizontalLines(rowClusters, columns, extendMargin);

            // 生成纵向网格线（垂直线，沿Y轴方向，位于不同X值处）
            var verticals = BuildVerticalLines(colClusters, columns, extendMargin);

            return (horizontals, verticals);
        }

        /// <summary>
        /// 计算聚类容差（米）
        /// 基于柱子的平均尺寸计算
        /// </summary>
        private static double CalculateTolerance(IReadOnlyList<(Point3d center, Extents3d extents)> columns)
        {
            // Only a single column reaches this branch, because BuildGrid already returned on
            // empty input; one value forms one cluster whatever the tolerance.
            if (columns.Count < 2)
            {
                return DefaultTolerance;
            }

            try
            {
                // 计算柱子的平均尺寸
                double avgWidth = columns.Average(c => c.extents.MaxPoint.X - c.extents.MinPoint.X);
                double avgHeight = columns.Average(c => c.extents.MaxPoint.Y - c.extents.MinPoint.Y);
                // Worked example: average width 0.6 and height 0.6 give avgSize 0.6 and tolerance
                // 0.2. An avgSize of 0.15 gives 0.05, clamped up to 0.1. An avgSize of 18 gives 6,
                // clamped down to 5.
                double avgSize = (avgWidth + avgHeight) / 2.0;

                // 容差 = 平均尺寸的1/3
                // 这样可以确保同一轴网上的柱子被正确聚类，
                // 但不会让不同轴网的柱子错误聚类
                double calculatedTolerance = avgSize / 3.0;

                // 限制在合理范围内
                return Math.Max(MinTolerance, Math.Min(MaxTolerance, calculatedTolerance));
            }
            catch
            {
                // Any exception while averaging the extents falls back to the fixed 0.5 tolerance.
                return DefaultTolerance;
            }
        }

        /// <summary>
        /// 按坐标值聚类
        /// </summary>
        /// <param name="coordinates">坐标值列表</param>
        /// <param name="tolerance">聚类容差</param>
        /// <returns>聚类结果，每个元素是一个簇（包含相近的坐标值）</returns>
        private static List<List<double>> ClusterByCoordinate(List<double> coordinates, double tolerance)
        {
            if (coordinates.Count == 0)
            {
                return new List<List<double>>();
            }

            // 排序坐标值
            coordinates.Sort();

            // The Sort above reorders the passed list in place; BuildGrid hands in fresh ToList
            // copies, so the caller's column order is untouched.
            var clusters = new List<List<double>>();
            var currentCluster = new List<double> { coordinates[0] };

            // Each value is compared only with its sorted predecessor, so a cluster can be wider
            // than the tolerance. With tolerance 0.2, the values 0, 0.15 and 0.3 chain into one
            // cluster 0.3 wide, while 0 and 0.25 split into two.
            for (int i = 1; i < coordinates.Count; i++)
            {
                // 如果当前坐标与上一个坐标相差小于等于容差，加入当前簇
                if (Math.Abs(coordinates[i] - coordinates[i - 1]) <= tolerance)
                {
                    currentCluster.Add(coordinates[i]);
                }
                else
                {
                    // 否则开始新簇
                    clusters.Add(currentCluster);
                    // A gap larger than the tolerance closes the current cluster and seeds a new
                    // one with this value.
                    currentCluster = new List<double> { coordinates[i] };
                }
            }

            // 添加最后一个簇
            clusters.Add(currentCluster);

            // Clusters come out in ascending order, none is empty, and together they hold every
            // input value, duplicates included.
            return clusters;
        }

        /// <summary>
        /// 构建横向网格线（沿X轴方向绘制的水平线）
        /// </summary>
        /// <param name="rowClusters">行聚类结果（Y坐标分组）</param>
        /// <param name="columns">柱子列表</param>
        /// <param name="extendMargin">延伸边距</param>
        /// <returns>横向网格线列表</returns>
        private static List<GridLine> BuildHorizontalLines(
            List<List<double>> rowClusters,
            IReadOnlyList<(Point3d center, Extents3d extents)> columns,
            double extendMargin)
        {
            var lines = new List<GridLine>();

            foreach (var cluster in rowClusters)
            {
                if (cluster.Count == 0)
                {
                    continue;
                }

                // 计算簇的平均Y坐标
                double avgY = cluster.Average();

                // 筛选出属于这一行的所有柱子
                var columnsInRow = columns
                    .Where(c => cluster.Any(y => Math.Abs(c.center.Y - y) <= 1e-6))
                    .ToList();

                // The filter above matches a column when its center Y is within 1e-6 of any value
                // in the cluster. Cluster values are these same centers, and the tolerance is at
                // least 0.1, so each column lands in exactly one row.
                if (columnsInRow.Count == 0)
                {
                    continue;
                }

                // 计算整行柱子的X范围边界
                double minX = columnsInRow.Min(c => c.extents.MinPoint.X) - extendMargin;
                // The span runs from the leftmost column's min X to the rightmost column's max X,
                // widened by the margin on both ends. Example: extents X 0..0.6 and 8..8.6 with
                // margin 1 give a line from -1 to 9.6.
                double maxX = columnsInRow.Max(c => c.extents.MaxPoint.X) + extendMargin;

                // 创建横向网格线（从minX到maxX）
                var startPoint = new Point3d(minX, avgY, 0);
                // The line sits at the cluster's mean Y, so slightly misaligned column centers are
                // averaged onto one axis; Z is fixed at 0.
                var endPoint = new Point3d(maxX, avgY, 0);
                // The Line entity is created but not added to any database here; it passes to the
                // caller inside the GridLine.
                var line = new Line(startPoint, endPoint);

                // AxisValue repeats the line's Y, and Hits keeps the centers of the columns that
                // formed this row.
                lines.Add(new GridLine
                {
                    Line = line,
                    IsHorizontal = true,
                    AxisValue = avgY,
                    Hits = columnsInRow.Select(c => c.center).ToList()
                });
            }

            return lines;
        }

        /// <summary>
        /// 构建纵向网格线（沿Y轴方向绘制的垂直线）
        /// </summary>
        /// <param name="colClusters">列聚类结果（X坐标分组）</param>
        /// <param name="columns">柱子列表</param>
        /// <param name="extendMargin">延伸边距</param>
        /// <returns>纵向网格线列表</returns>
        private static List<GridLine> BuildVerticalLines(
            List<List<double>> colClusters,
            IReadOnlyList<(Point3d center, Extents3d extents)> columns,
            double extendMargin)
        {
            var lines = new List<GridLine>();

            // Mirrors the horizontal builder with X and Y swapped; the same 1e-6 match puts each
            // column into exactly one column cluster.
            foreach (var cluster in colClusters)
            {
                if (cluster.Count == 0)
                {
                    continue;
                }

                // 计算簇的平均X坐标
                double avgX = cluster.Average();

                // 筛选出属于这一列的所有柱子
                var columnsInCol = columns
                    .Where(c => cluster.Any(x => Math.Abs(c.center.X - x) <= 1e-6))
                    .ToList();

                if (columnsInCol.Count == 0)
                {
                    continue;
                }

                // 计算整列柱子的Y范围边界
                double minY = columnsInCol.Min(c => c.extents.MinPoint.Y) - extendMargin;
                // The vertical span covers the lowest min Y to the highest max Y of the member
                // columns, plus the margin on both ends.
                double maxY = columnsInCol.Max(c => c.extents.MaxPoint.Y) + extendMargin;

                // 创建纵向网格线（从minY到maxY）
                var startPoint = new Point3d(avgX, minY, 0);
                var endPoint = new Point3d(avgX, maxY, 0);
                // The line is placed at the cluster's mean X, with Z fixed at 0.
                var line = new Line(startPoint, endPoint);

                lines.Add(new GridLine
                {
                    Line = line,
                    IsHorizontal = false,
                    AxisValue = avgX,
                    Hits = columnsInCol.Select(c => c.center).ToList()
                });
            }

            return lines;
        }

        /// <summary>
        /// 获取轴网统计信息
        /// </summary>
        public static (int horizontalCount, int verticalCount, int totalCount) GetGridStats(
            IReadOnlyList<GridLine> horizontals,
            IReadOnlyList<GridLine> verticals)
        {
            // The total is simply the sum of the two list sizes.
            return (horizontals.Count, verticals.Count, horizontals.Count + verticals.Count);
        }

        /// <summary>
        /// 计算延伸边距（米）
        /// 基于柱子平均尺寸和文字高度计算
        /// </summary>
        /// <param name="columns">柱子列表</param>
        /// <param name="textHeight">文字高度（米）</param>
        /// <returns>延伸边距（米）</returns>
        public static double CalculateExtendMargin(
            IReadOnlyList<(Point3d center, Extents3d extents)> columns,
            double textHeight)
        {
            if (columns.Count == 0)
            {
                // With no columns, the margin is three text heights but at least 1.0. Example:
                // text height 0.25 gives 0.75, raised to 1.0.
                return Math.Max(3.0 * textHeight, 1.0);
            }

            try
            {
                // 计算柱子的平均尺寸
                double avgWidth = columns.Average(c => c.extents.MaxPoint.X - c.extents.MinPoint.X);
                double avgHeight = columns.Average(c => c.extents.MaxPoint.Y - c.extents.MinPoint.Y);

                // 延伸边距 = max(3倍文字高度, 柱子平均边长)
                double avgSize = (avgWidth + avgHeight) / 2.0;
                // Example: text height 0.3 gives 0.9, and avgSize 0.6 loses to it, so the margin
                // is 0.9. Unlike the empty case, there is no 1.0 floor here.
                return Math.Max(3.0 * textHeight, avgSize);
            }
            catch
            {
                // If averaging throws, this falls back to the same rule used for an empty list.
                return Math.Max(3.0 * textHeight, 1.0);
            }
        }
    }
}
