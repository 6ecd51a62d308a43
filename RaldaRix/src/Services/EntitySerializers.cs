/*
 * Converts AutoCAD database entities into the RaldaRix Dwg* model objects by checking each
 * entity's runtime type and routing it to a per-type serializer. Every serializer fills the shared
 * fields (Handle as Id, a type tag, layer, color, linetype, lineweight and bounding box) through
 * GeometryUtils, then adds its own geometry. Polyline2d, Polyline3d and block attribute data live
 * in separate sub-objects, which are opened read-only through transactions on the entity's own
 * Database. Hatch loops, 2D polyline bulges and block attributes are read with local try/catch
 * blocks, so one bad part degrades the result rather than losing the whole entity. MText and
 * dimension data are reduced to plain strings and a type name.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using RaldaRix.Models;

namespace RaldaRix.Services
{
    /// <summary>
    /// Utility class for serializing AutoCAD entities to DWG model objects.
    /// </summary>
    public static class EntitySerializers
    {
        /// <summary>
        /// Serializes an AutoCAD entity to a DwgEntity model object.
        /// Returns null if the entity type is not supported or serialization fails.
        /// </summary>
        public static DwgEntity SerializeEntity(
            Entity entity,
            double splineTolerance = 0.5,
            double arcToleranceDegrees = 3.0,
            double minSegmentLength = 0.0)
        {
            // A failure in any serializer is turned into null here, so callers get the same result
            // for an unsupported type as for an entity that threw.
            try
            {
                // C# tests the cases top to bottom and the first matching type wins. A subclass of
                // any listed type is therefore serialized by that type's method.
                switch (entity)
                {
                    // Line, Polyline, Arc, Circle, Spline, Hatch and Dimension do not take
                    // splineTolerance. Spline is the only case that uses it.
                    case Line line:
                        return SerializeLine(line);

                    case Polyline polyline:
                        return SerializePolyline(polyline);

                    case Polyline2d polyline2d:
                        return SerializePolyline2d(polyline2d);

                    case Polyline3d polyline3d:
                        return SerializePolyline3d(polyline3d);

                    case Arc arc:
                        return SerializeArc(arc);

                    case Circle circle:
                        return SerializeCircle(circle);

                    case Spline spline:
                        return SerializeSpline(spline, splineTolerance);

                    case Hatch hatch:
                        return SerializeHatch(hatch);

                    case BlockReference blockRef:
                        return SerializeBlockReference(blockRef);

                    case DBText dbText:
                        return SerializeDBText(dbText);

                    case MText mText:
                        return SerializeMText(mText);

                    case Dimension dimension:
                        return SerializeDimension(dimension);

                    // Any type not listed, such as points, regions or solids, yields null and not
                    // an exception.
                    default:
                        return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The two endpoints are copied with their Z values, so a line in 3D space keeps its full
        /// position.
        /// </summary>
        private static DwgLine SerializeLine(Line line)
        {
            return new DwgLine
            {
                Id = line.Handle.ToString(),
                Type = "line",
                Layer = GeometryUtils.GetEntityLayer(line),
                Color = GeometryUtils.GetEntityColor(line),
                Linetype = GeometryUtils.GetEntityLinetype(line),
                Lineweight = GeometryUtils.GetEntityLineweight(line),
                Bbox = GeometryUtils.GetBoundingBox(line),
                X1 = line.StartPoint.X,
                Y1 = line.StartPoint.Y,
                Z1 = line.StartPoint.Z,
                X2 = line.EndPoint.X,
                Y2 = line.EndPoint.Y,
                Z2 = line.EndPoint.Z
            };
        }

        /// <summary>
        /// Builds a lightweight polyline with one Vertices entry and one Bulges entry per vertex
        /// index. The bulge at index i belongs to the segment that starts at vertex i.
        /// </summary>
        private static DwgPolyline SerializePolyline(Polyline polyline)
        {
            var dwgPoly = new DwgPolyline
            {
                Id = polyline.Handle.ToString(),
                Type = "polyline",
                Layer = GeometryUtils.GetEntityLayer(polyline),
                Color = GeometryUtils.GetEntityColor(polyline),
                Linetype = GeometryUtils.GetEntityLinetype(polyline),
                Lineweight = GeometryUtils.GetEntityLineweight(polyline),
                Bbox = GeometryUtils.GetBoundingBox(polyline),
                Closed = polyline.Closed,
                Elevation = polyline.Elevation,
                Thickness = polyline.Thickness
            };

            // NumberOfVertices bounds the loop, so a polyline with no vertices gives empty
            // Vertices and Bulges lists.
            for (int i = 0; i < polyline.NumberOfVertices; i++)
            {
                // GetPoint3dAt returns the vertex in world coordinates, so the elevation is
                // already part of Z.
                var pt = polyline.GetPoint3dAt(i);
                dwgPoly.Vertices.Add(new double[] { pt.X, pt.Y, pt.Z });

                // If reading a bulge fails, 0.0 is added in its place. This keeps Bulges the same
                // length as Vertices, so index i still matches, and it means a straight segment.
                // For example, three vertices always give three bulges.
                try
                {
                    double bulge = polyline.GetBulgeAt(i);
                    dwgPoly.Bulges.Add(bulge);
                }
                catch
                {
                    dwgPoly.Bulges.Add(0.0);
                }
            }

            return dwgPoly;
        }

        /// <summary>
        /// Shares the DwgPolyline model and the "polyline" tag with SerializePolyline, so consumers
        /// cannot tell the two source types apart.
        /// </summary>
        private static DwgPolyline SerializePolyline2d(Polyline2d polyline2d)
        {
            var dwgPoly = new DwgPolyline
            {
                Id = polyline2d.Handle.ToString(),
                Type = "polyline",
                Layer = GeometryUtils.GetEntityLayer(polyline2d),
                Color = GeometryUtils.GetEntityColor(polyline2d),
                Linetype = GeometryUtils.GetEntityLinetype(polyline2d),
                Lineweight = GeometryUtils.GetEntityLineweight(polyline2d),
                Bbox = GeometryUtils.GetBoundingBox(polyline2d),
                Closed = polyline2d.Closed,
                Elevation = polyline2d.Elevation,
                Thickness = polyline2d.Thickness
            };

            // Enumerating a Polyline2d yields the ObjectIds of its Vertex2d objects in order. They
            // are opened in one read-only transaction to read their positions and bulges.
            using (var tr = polyline2d.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId vertexId in polyline2d)
                {
                    // The direct cast throws if the object is not a Vertex2d. That exception is
                    // not caught in this method, so it reaches SerializeEntity, which returns null
                    // for the whole polyline.
                    var vert = (Vertex2d)tr.GetObject(vertexId, OpenMode.ForRead);
                    var pt = vert.Position;
                    dwgPoly.Vertices.Add(new double[] { pt.X, pt.Y, pt.Z });

                    // As with lightweight polylines, a failed bulge read adds 0.0 so that Bulges
                    // stays parallel to Vertices.
                    try
                    {
                        dwgPoly.Bulges.Add(vert.Bulge);
                    }
                    catch
                    {
                        dwgPoly.Bulges.Add(0.0);
                    }
                }
                // The transaction only read objects. Committing ends it normally before it is
                // disposed.
                tr.Commit();
            }

            return dwgPoly;
        }

        /// <summary>
        /// Reads a 3D polyline. It has no single elevation or thickness, so both are written as
        /// 0.0.
        /// </summary>
        private static DwgPolyline SerializePolyline3d(Polyline3d polyline3d)
        {
            var dwgPoly = new DwgPolyline
            {
                Id = polyline3d.Handle.ToString(),
                Type = "polyline",
                Layer = GeometryUtils.GetEntityLayer(polyline3d),
                Color = GeometryUtils.GetEntityColor(polyline3d),
                Linetype = GeometryUtils.GetEntityLinetype(polyline3d),
                Lineweight = GeometryUtils.GetEntityLineweight(polyline3d),
                Bbox = GeometryUtils.GetBoundingBox(polyline3d),
                Closed = polyline3d.Closed,
                Elevation = 0.0,
                Thickness = 0.0
            };

            // Vertices are first gathered in a separate list and then assigned in one step at the
            // end, replacing whatever list the initializer left.
            var vertexList = new List<double[]>();

            // Each ObjectId yielded by the enumeration is treated as a possible PolylineVertex3d.
            foreach (ObjectId vertexId in polyline3d)
            {
                // Invalid or erased ids are skipped without a transaction, so the output can have
                // fewer points than the entity enumerates.
                if (vertexId.IsValid && !vertexId.IsErased)
                {
                    try
                    {
                        // Each vertex opens and commits its own transaction. A failure inside it
                        // drops only that vertex, through the empty catch below.
                        using (var tr = polyline3d.Database.TransactionManager.StartTransaction())
                        {
                            // The "as" cast gives null for any object that is not a
                            // PolylineVertex3d, and such objects are skipped instead of throwing.
                            var vertex = tr.GetObject(vertexId, OpenMode.ForRead) as PolylineVertex3d;
                            if (vertex != null)
                            {
                                var pt = vertex.Position;
                                vertexList.Add(new double[] { pt.X, pt.Y, pt.Z });
                            }
                            tr.Commit();
                        }
                    }
                    catch
                    {
                        // Skip inaccessible vertices
                    }
                }
            }

            dwgPoly.Vertices = vertexList;
            return dwgPoly;
        }

        /// <summary>
        /// Center and radius are copied as stored. Both angles go through
        /// GeometryUtils.RadiansToDegrees, because AutoCAD keeps them in radians.
        /// </summary>
        private static DwgArc SerializeArc(Arc arc)
        {
            return new DwgArc
            {
                Id = arc.Handle.ToString(),
                Type = "arc",
                Layer = GeometryUtils.GetEntityLayer(arc),
                Color = GeometryUtils.GetEntityColor(arc),
                Linetype = GeometryUtils.GetEntityLinetype(arc),
                Lineweight = GeometryUtils.GetEntityLineweight(arc),
                Bbox = GeometryUtils.GetBoundingBox(arc),
                Cx = arc.Center.X,
                Cy = arc.Center.Y,
                Cz = arc.Center.Z,
                Radius = arc.Radius,
                StartDeg = GeometryUtils.RadiansToDegrees(arc.StartAngle),
                EndDeg = GeometryUtils.RadiansToDegrees(arc.EndAngle)
            };
        }

        /// <summary>
        /// Unlike an arc, a circle also carries Thickness, and it has no start or end angle.
        /// </summary>
        private static DwgCircle SerializeCircle(Circle circle)
        {
            return new DwgCircle
            {
                Id = circle.Handle.ToString(),
                Type = "circle",
                Layer = GeometryUtils.GetEntityLayer(circle),
                Color = GeometryUtils.GetEntityColor(circle),
                Linetype = GeometryUtils.GetEntityLinetype(circle),
                Lineweight = GeometryUtils.GetEntityLineweight(circle),
                Bbox = GeometryUtils.GetBoundingBox(circle),
                Cx = circle.Center.X,
                Cy = circle.Center.Y,
                Cz = circle.Center.Z,
                Radius = circle.Radius,
                Thickness = circle.Thickness
            };
        }

        /// <summary>
        /// The same tolerance is stored on the model and passed to
        /// GeometryUtils.SampleSplineToPolyline, so a consumer can tell how coarse the sampled
        /// Vertices are.
        /// </summary>
        private static DwgSpline SerializeSpline(Spline spline, double tolerance)
        {
            return new DwgSpline
            {
                Id = spline.Handle.ToString(),
                Type = "spline",
                Layer = GeometryUtils.GetEntityLayer(spline),
                Color = GeometryUtils.GetEntityColor(spline),
                Linetype = GeometryUtils.GetEntityLinetype(spline),
                Lineweight = GeometryUtils.GetEntityLineweight(spline),
                Bbox = GeometryUtils.GetBoundingBox(spline),
                Closed = spline.Closed,
                Tolerance = tolerance,
                Vertices = GeometryUtils.SampleSplineToPolyline(spline, tolerance)
            };
        }

        /// <summary>
        /// Pattern holds the name of the HatchPatternType enum value, for example "PreDefined", and
        /// not the pattern's own name.
        /// </summary>
        private static DwgHatch SerializeHatch(Hatch hatch)
        {
            var dwgHatch = new DwgHatch
            {
                Id = hatch.Handle.ToString(),
                Type = "hatch",
                Layer = GeometryUtils.GetEntityLayer(hatch),
                Color = GeometryUtils.GetEntityColor(hatch),
                Linetype = GeometryUtils.GetEntityLinetype(hatch),
                Lineweight = GeometryUtils.GetEntityLineweight(hatch),
                Bbox = GeometryUtils.GetBoundingBox(hatch),
                Pattern = hatch.PatternType.ToString()
            };

            // Loops are sorted by position only. Loop 0 goes to OuterLoops and every later loop
            // goes to InnerLoops; the loop's own boundary flags are not read.
            for (int loopIdx = 0; loopIdx < hatch.NumberOfLoops; loopIdx++)
            {
                // A loop that throws while being read is skipped. The loops after it are still
                // read and keep their original index for the outer/inner choice.
                try
                {
                    var loop = hatch.GetLoopAt(loopIdx);
                    if (loop != null)
                    {
                        var loopVertices = new List<double[]>();
                        // For a polyline loop only the X and Y of each vertex are kept, and its
                        // bulges are dropped. For an edge loop each edge adds only its start
                        // point, so an arc edge becomes a single point and the closing point is
                        // implied.
                        if (loop.IsPolyline)
                            foreach (BulgeVertex bv in loop.Polyline) loopVertices.Add(new double[] { bv.Vertex.X, bv.Vertex.Y });
                        else
                            foreach (Autodesk.AutoCAD.Geometry.Curve2d edge in loop.Curves) loopVertices.Add(new double[] { edge.StartPoint.X, edge.StartPoint.Y });

                        // A loop that yields no points is not added. If loop 0 is empty,
                        // OuterLoops stays empty even when inner loops exist.
                        if (loopVertices.Count > 0)
                        {
                            if (loopIdx == 0)
                            {
                                dwgHatch.OuterLoops.Add(loopVertices);
                            }
                            else
                            {
                                dwgHatch.InnerLoops.Add(loopVertices);
                            }
                        }
                    }
                }
                catch
                {
                    // Skip loops that can't be read
                }
            }

            return dwgHatch;
        }

        /// <summary>
        /// Stores the block name, the scale on each axis, the rotation in degrees and the full
        /// transform from GeometryUtils.
        /// </summary>
        private static DwgBlockRef SerializeBlockReference(BlockReference blockRef)
        {
            var dwgBlock = new DwgBlockRef
            {
                Id = blockRef.Handle.ToString(),
                Type = "blockref",
                Layer = GeometryUtils.GetEntityLayer(blockRef),
                Color = GeometryUtils.GetEntityColor(blockRef),
                Linetype = GeometryUtils.GetEntityLinetype(blockRef),
                Lineweight = GeometryUtils.GetEntityLineweight(blockRef),
                Bbox = GeometryUtils.GetBoundingBox(blockRef),
                Transform = GeometryUtils.GetTransformMatrix(blockRef),
                Name = blockRef.Name,
                ScaleX = blockRef.ScaleFactors.X,
                ScaleY = blockRef.ScaleFactors.Y,
                ScaleZ = blockRef.ScaleFactors.Z,
                RotDeg = GeometryUtils.RadiansToDegrees(blockRef.Rotation)
            };

            // Add attributes if any
            try
            {
                // Each attribute opens its own read-only transaction. The Tag is used as the
                // dictionary key, so two attributes with the same tag leave only the later
                // TextString.
                foreach (ObjectId attId in blockRef.AttributeCollection)
                {
                    // Invalid or erased attribute ids are skipped. An exception from any other
                    // attribute ends the loop, but the attributes already stored and the block
                    // reference itself are still returned.
                    if (attId.IsValid && !attId.IsErased)
                    {
                        using (var tr = blockRef.Database.TransactionManager.StartTransaction())
                        {
                            var att = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                            if (att != null)
                            {
                                dwgBlock.Attributes[att.Tag] = att.TextString;
                            }
                            tr.Commit();
                        }
                    }
                }
            }
            catch { }

            return dwgBlock;
        }

        /// <summary>
        /// A single-line text has no wrap width, so Width is 0.0 and IsMText is false. These two
        /// fields let a consumer tell it apart from MText under the shared "text" type tag.
        /// </summary>
        private static DwgText SerializeDBText(DBText dbText)
        {
            var dwgText = new DwgText();
            dwgText.Id = dbText.Handle.ToString();
            dwgText.Type = "text";
            dwgText.Layer = GeometryUtils.GetEntityLayer(dbText);
            dwgText.Color = GeometryUtils.GetEntityColor(dbText);
            dwgText.Linetype = GeometryUtils.GetEntityLinetype(dbText);
            dwgText.Lineweight = GeometryUtils.GetEntityLineweight(dbText);
            dwgText.Bbox = GeometryUtils.GetBoundingBox(dbText);
            // A null TextString is stored as an empty string, so Content is never null here.
            dwgText.Content = dbText.TextString ?? string.Empty;
            dwgText.Position = new double[] { dbText.Position.X, dbText.Position.Y, dbText.Position.Z };
            dwgText.Height = dbText.Height;
            dwgText.RotDeg = GeometryUtils.RadiansToDegrees(dbText.Rotation);
            dwgText.Width = 0.0;
            dwgText.IsMText = false;
            dwgText.TextStyle = dbText.TextStyleName;
            return dwgText;
        }

        /// <summary>
        /// Content comes from the raw formatted Contents, passed through StripMTextFormatting.
        /// Position uses Location, and Width is the MText wrap width.
        /// </summary>
        private static DwgText SerializeMText(MText mText)
        {
            var dwgText = new DwgText();
            dwgText.Id = mText.Handle.ToString();
            dwgText.Type = "text";
            dwgText.Layer = GeometryUtils.GetEntityLayer(mText);
            dwgText.Color = GeometryUtils.GetEntityColor(mText);
            dwgText.Linetype = GeometryUtils.GetEntityLinetype(mText);
            dwgText.Lineweight = GeometryUtils.GetEntityLineweight(mText);
            dwgText.Bbox = GeometryUtils.GetBoundingBox(mText);
            dwgText.Content = StripMTextFormatting(mText.Contents);
            dwgText.Position = new double[] { mText.Location.X, mText.Location.Y, mText.Location.Z };
            dwgText.Height = mText.TextHeight;
            dwgText.RotDeg = GeometryUtils.RadiansToDegrees(mText.Rotation);
            dwgText.Width = mText.Width;
            dwgText.IsMText = true;
            dwgText.TextStyle = mText.TextStyleName;
            return dwgText;
        }

        /// <summary>
        /// The text field holds DimensionText, the override text, with null made into an empty
        /// string. The computed value is stored apart in MeasuredValue. RotDeg is always written as
        /// 0.0.
        /// </summary>
        private static DwgDimension SerializeDimension(Dimension dimension)
        {
            return new DwgDimension
            {
                Id = dimension.Handle.ToString(),
                Type = "dimension",
                Layer = GeometryUtils.GetEntityLayer(dimension),
                Color = GeometryUtils.GetEntityColor(dimension),
                Linetype = GeometryUtils.GetEntityLinetype(dimension),
                Lineweight = GeometryUtils.GetEntityLineweight(dimension),
                Bbox = GeometryUtils.GetBoundingBox(dimension),
                DimType = GetDimensionType(dimension),
                MeasuredValue = dimension.Measurement,
                Text = dimension.DimensionText ?? string.Empty,
                RotDeg = 0.0
            };
        }

        /// <summary>
        /// Strips AutoCAD MText formatting codes to get plain text.
        /// </summary>
        private static string StripMTextFormatting(string content)
        {
            // Null and empty input both return an empty string before any regex runs.
            if (string.IsNullOrEmpty(content))
                return string.Empty;

            // The order matters. A code with parameters goes up to its closing ';' (a stack \S
            // keeps its text), so "\Harial;" is removed whole. \P is then turned into a newline
            // and \~ into a space before the other codes are removed. Braces are removed wherever
            // they appear, including in literal text.
            content = System.Text.RegularExpressions.Regex.Replace(content, @"\\S([^;]*);", "$1");
            // Removes codes that take parameters, up to their closing ';'. For example,
            // "{\Farial|b0;Hello\PWorld}" becomes "{Hello\PWorld}" here, and the later steps turn
            // it into "Hello" and "World" on two lines.
            content = System.Text.RegularExpressions.Regex.Replace(content, @"\\[ACcFfHpQTW][^;]*;", "");
            // These string replacements remove the toggle codes \O, \L and \K, which take no
            // parameter, and any code letters that had no ';' for the regex to match. Trim then
            // removes the spaces left at either end.
            return content
                .Replace("\\P", "\n")
                .Replace("\\~", " ")
                .Replace("\\S", "")
                .Replace("\\C", "")
                .Replace("\\F", "")
                .Replace("\\H", "")
                .Replace("\\T", "")
                .Replace("\\W", "")
                .Replace("\\A", "")
                .Replace("\\Q", "")
                .Replace("\\T", "")
                .Replace("\\O", "")
                .Replace("\\L", "")
                .Replace("\\K", "")
                .Replace("{", "")
                .Replace("}", "")
                .Trim();
        }

        /// <summary>
        /// Determines the type string for a dimension.
        /// </summary>
        private static string GetDimensionType(Dimension dimension)
        {
            // The runtime type is tested in order and the first match decides the name.
            if (dimension is AlignedDimension)
                return "aligned";

            if (dimension is RotatedDimension)
                return "rotated";

            if (dimension is RadialDimension)
                return "radial";

            if (dimension is DiametricDimension)
                return "diametric";

            if (dimension is OrdinateDimension)
                return "ordinate";

            // Any other Dimension subclass, such as angular or arc-length dimensions, is reported
            // as "unknown".
            return "unknown";
        }
    }
}
