/*
 * Reads an AutoCAD database's model space and keeps each line, polyline, arc and circle with its
 * layer and extents. Those records are filed three ways: in a flat list, in a per-layer dictionary
 * and in a uniform grid of square cells. BuildIndex must run first. It clears all three stores,
 * fills the list and layer map while growing the overall extents, and only then lays out the grid,
 * because the cell size and the grid origin both come from those finished extents. QueryAABB walks
 * the grid cells that a box covers and rechecks each candidate, while the wall, column and opening
 * getters scan the flat list by layer.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    /// <summary>
    /// Spatial index for fast wall entity lookup. Supports AABB queries for wall snapping.
    /// </summary>
    public class GeometryIndex
    {
        private readonly List<IndexedEntity> _entities = new();
        private readonly Dictionary<string, List<IndexedEntity>> _layerIndex = new();
        /// <summary>
        /// Keys are a cell column and row counted from _bounds.MinPoint in steps of _cellSize. An
        /// entity is listed under every cell its extents touch, so one record can sit in many
        /// lists.
        /// </summary>
        private readonly Dictionary<(int, int), List<IndexedEntity>> _gridIndex = new();
        private Extents3d _bounds = new();
        /// <summary>
        /// BuildGridIndex replaces this value. It keeps its previous value when the rebuilt extents
        /// come out empty, since the grid step then returns early.
        /// </summary>
        private double _cellSize = 2.0; // grid cell size
        /// <summary>
        /// Set by BuildIndex when a non-empty set of object ids scopes the build. GetWallEntities
        /// then returns every indexed record regardless of layer.
        /// </summary>
        private bool _treatAllIndexedEntitiesAsWalls;

        /// <summary>
        /// Treats extents whose two corners are entirely zero as not yet set. BuildIndex uses this
        /// to decide whether to replace or grow _bounds, and BuildGridIndex uses it to decide there
        /// is nothing to grid.
        /// </summary>
        private static bool IsEmpty(Extents3d extents)
        {
            return extents.MinPoint.X == 0
                && extents.MinPoint.Y == 0
                && extents.MinPoint.Z == 0
                && extents.MaxPoint.X == 0
                && extents.MaxPoint.Y == 0
                && extents.MaxPoint.Z == 0;
        }

        /// <summary>Entity types indexed for lookup</summary>
        public enum EntityType
        {
            Line,
            Polyline,
            Arc,
            Circle,
            Other
        }

        /// <summary>Indexed entity with metadata</summary>
        public struct IndexedEntity
        {
            public ObjectId Id;
            public Entity Entity;
            public Extents3d Bounds;
            public string Layer;
            public EntityType Type;
        }

        /// <summary>
        /// Build the geometry index from a AutoCAD database.
        /// </summary>
        public void BuildIndex(Database db, List<string> wallLayers, List<string> columnLayers, List<string> openingLayers, System.Collections.Generic.IEnumerable<ObjectId>? sourceObjectIds = null)
        {
            _entities.Clear();
            _layerIndex.Clear();
            _gridIndex.Clear();
            _bounds = new Extents3d();

            // A null id list means the whole model space. A list that is given but empty yields a
            // set that matches nothing, so no entity is indexed and the wall override stays off.
            var scoped = sourceObjectIds != null ? new HashSet<ObjectId>(sourceObjectIds) : null;
            _treatAllIndexedEntitiesAsWalls = scoped != null && scoped.Count > 0;

            try
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord modelSpace = (BlockTableRecord)trans.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                        foreach (ObjectId objId in modelSpace)
                        {
                            if (scoped != null && !scoped.Contains(objId))
                                continue;

                            Entity? entity = trans.GetObject(objId, OpenMode.ForRead, false) as Entity;
                            if (entity == null)
                                continue;

                            EntityType type = GetEntityType(entity);
                            // Only Line, Polyline, Arc and Circle are kept; every other entity
                            // class is dropped here.
                            if (type == EntityType.Other)
                                continue;

                            string layer = Layers.GetEntityLayer(entity);
                            Extents3d? bounds = GetEntityBounds(entity);
                            // Entities whose extents cannot be read are left out entirely, so they
                            // appear in neither the list, the layer map nor the grid.
                            if (bounds == null)
                                continue;

                            var indexed = new IndexedEntity
                            {
                                Id = objId,
                                Entity = entity,
                                Bounds = bounds.Value,
                                Layer = layer,
                                Type = type
                            };

                            // Each kept record goes into the flat list and its layer's list, and
                            // its extents widen _bounds. The first record seeds _bounds because
                            // IsEmpty still reports the reset value at that point.
                            _entities.Add(indexed);

                            // Layer index
                            if (!_layerIndex.ContainsKey(layer))
                                _layerIndex[layer] = new List<IndexedEntity>();
                            _layerIndex[layer].Add(indexed);

                            // Overall bounds
                            if (IsEmpty(_bounds))
                                _bounds = bounds.Value;
                            else
                                _bounds.AddExtents(bounds.Value);
                        }

                    // Build grid spatial index
                    BuildGridIndex();

                    // By this point the grid has been built after the loop, because its cell size
                    // and origin depend on the complete _bounds.
                    trans.Commit();
                }
            }
            catch (Exception)
            {
                // Silent fail: return partial index
            }
        }

        /// <summary>Query entities within axis-aligned bounding box</summary>
        public List<IndexedEntity> QueryAABB(Extents3d box)
        {
            var result = new List<IndexedEntity>();

            // Find overlapping grid cells
            var cellsToCheck = GetOverlappingCells(box);

            // Candidates come from the grid cells the box covers and are then rechecked with
            // BoundsIntersect on X and Y. An entity filed under several of those cells is added
            // once per such cell, so the list can hold repeats. Cell keys absent from the grid are
            // simply skipped.
            foreach (var cell in cellsToCheck)
            {
                if (_gridIndex.TryGetValue(cell, out var entities))
                {
                    foreach (var entity in entities)
                    {
                        // Fine-grain bbox test
                        if (BoundsIntersect(entity.Bounds, box))
                            result.Add(entity);
                    }
                }
            }

            return result;
        }

        /// <summary>Get all entities on configured architect wall layers (see <see cref="Layers.WallLayers"/>).</summary>
        public List<IndexedEntity> GetWallEntities()
        {
            var walls = new List<IndexedEntity>();
            foreach (var entity in _entities)
            {
                // With a scoped build every record counts as a wall; otherwise the layer name
                // decides.
                if (_treatAllIndexedEntitiesAsWalls || Layers.IsWallLayer(entity.Layer))
                    walls.Add(entity);
            }
            return walls;
        }

        /// <summary>Get all entities on configured architect column layers (see <see cref="Layers.ColumnLayers"/>).</summary>
        public List<IndexedEntity> GetColumnEntities()
        {
            var columns = new List<IndexedEntity>();
            foreach (var entity in _entities)
            {
                if (Layers.IsColumnLayer(entity.Layer))
                    columns.Add(entity);
            }
            return columns;
        }

        /// <summary>Get opening entities on configured architect opening layers (see <see cref="Layers.OpeningLayers"/>).</summary>
        public List<IndexedEntity> GetOpeningEntities()
        {
            var openings = new List<IndexedEntity>();
            foreach (var entity in _entities)
            {
                if (Layers.IsOpeningLayer(entity.Layer))
                    openings.Add(entity);
            }
            return openings;
        }

        /// <summary>Get overall bounding box of all indexed geometry</summary>
        public Extents3d GetBounds() => _bounds;

        /// <summary>Get count of indexed entities</summary>
        public int Count => _entities.Count;

        private static EntityType GetEntityType(Entity entity)
        {
            return entity switch
            {
                Line => EntityType.Line,
                Polyline => EntityType.Polyline,
                Arc => EntityType.Arc,
                Circle => EntityType.Circle,
                _ => EntityType.Other
            };
        }

        /// <summary>
        /// Returns null when reading Bounds throws, so BuildIndex skips that one entity instead of
        /// abandoning the whole loop.
        /// </summary>
        private static Extents3d? GetEntityBounds(Entity entity)
        {
            try
            {
                return entity.Bounds;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Touching edges count as intersecting because the comparisons are inclusive. Only X and
        /// Y are compared, since queries are flat boxes at Z = 0 and walls may sit at any elevation.
        /// </summary>
        private static bool BoundsIntersect(Extents3d bounds1, Extents3d bounds2)
        {
            return bounds1.MinPoint.X <= bounds2.MaxPoint.X &&
                   bounds1.MaxPoint.X >= bounds2.MinPoint.X &&
                   bounds1.MinPoint.Y <= bounds2.MaxPoint.Y &&
                   bounds1.MaxPoint.Y >= bounds2.MinPoint.Y;
        }

        private void BuildGridIndex()
        {
            // With no entity setting the extents, the grid stays empty and every QueryAABB call
            // returns nothing.
            if (IsEmpty(_bounds))
                return;

            double boundsWidth = _bounds.MaxPoint.X - _bounds.MinPoint.X;
            double boundsHeight = _bounds.MaxPoint.Y - _bounds.MinPoint.Y;
            double maxDim = Math.Max(boundsWidth, boundsHeight);

            // Cells are one fiftieth of the larger side of the overall extents, but never under
            // 2.0. For extents 300 by 120, maxDim is 300 and cells are 6 wide. Extents 50 wide
            // would give 1, which is raised to 2.
            _cellSize = Math.Max(2.0, maxDim / 50.0);

            foreach (var entity in _entities)
            {
                var cells = GetOverlappingCells(entity.Bounds);
                foreach (var cell in cells)
                {
                    if (!_gridIndex.ContainsKey(cell))
                        _gridIndex[cell] = new List<IndexedEntity>();
                    _gridIndex[cell].Add(entity);
                }
            }
        }

        /// <summary>
        /// Converts a box to cell keys relative to the grid origin _bounds.MinPoint, flooring the
        /// low sides and ceiling the high sides, with both ends inclusive. With cell size 6 and
        /// origin X 0, X from 7 to 13 gives floor(7/6)=1 to ceil(13/6)=3, so columns 1, 2 and 3.
        /// Boxes left of or below the origin give negative keys.
        /// </summary>
        private List<(int, int)> GetOverlappingCells(Extents3d bounds)
        {
            var cells = new List<(int, int)>();

            int xMin = (int)Math.Floor((bounds.MinPoint.X - _bounds.MinPoint.X) / _cellSize);
            int xMax = (int)Math.Ceiling((bounds.MaxPoint.X - _bounds.MinPoint.X) / _cellSize);
            int yMin = (int)Math.Floor((bounds.MinPoint.Y - _bounds.MinPoint.Y) / _cellSize);
            int yMax = (int)Math.Ceiling((bounds.MaxPoint.Y - _bounds.MinPoint.Y) / _cellSize);

            for (int x = xMin; x <= xMax; x++)
                for (int y = yMin; y <= yMax; y++)
                    cells.Add((x, y));

            return cells;
        }
    }
}
