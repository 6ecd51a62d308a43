/*
 * Finds a drawing's length unit and its factor to meters from the INSUNITS setting.
 * GetDrawingUnitScale reads the application system variable, or the database's Insunits when that
 * read is null or throws. It then maps the code through a fixed table, and code 0 triggers a
 * millimeter guess from the drawing extents. The remaining public members wrap that lookup and
 * repeat it on every call, so nothing is cached. The Current variants try the active document
 * first and fall back to the raw system variable, which skips the extent guess.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;

namespace RaldaRix.Services
{
    /// <summary>
    /// 单位工具类：处理AutoCAD的INSUNITS系统变量
    /// 将内部单位转换为标准单位（米）
    /// </summary>
    public static class UnitUtils
    {
        /// <summary>
        /// 获取当前图纸的单位比例
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <returns>(单位名称, 到米的比例)</returns>
        public static (string unitName, double toMeters) GetDrawingUnitScale(Database db)
        {
            // 尝试获取 INSUNITS 系统变量
            int insUnits = 0;
            // The application-level variable is read first, so the db argument's own Insunits is
            // used only when that read returns null or throws.
            try
            {
                var sysUnits = Application.GetSystemVariable("INSUNITS");
                if (sysUnits != null)
                {
                    insUnits = Convert.ToInt32(sysUnits);
                }
                else
                {
                    insUnits = (int)db.Insunits;
                }
            }
            catch
            {
                try
                {
                    insUnits = (int)db.Insunits;
                }
                catch
                {
                    // When both reads fail, the code becomes 0, which routes into the extent
                    // heuristic below.
                    insUnits = 0;
                }
            }

            // insunits=0 需要启发式判断（可能是mm图纸但未设置单位）
            if (insUnits == 0)
            {
                // Only code 0 takes the heuristic; unknown codes such as 21 or negative values
                // fall through to the table's unitless default.
                return InferUnitlessScale(db);
            }

            // 根据 INSUNITS 值返回对应的单位信息
            return GetUnitInfoFromInsUnits(insUnits);
        }

        /// <summary>
        /// 对 insunits=0（unitless）进行启发式判断
        /// 如果图纸范围 > 250，可能是mm单位未设置
        /// </summary>
        private static (string unitName, double toMeters) InferUnitlessScale(Database db)
        {
            try
            {
                double dx = Math.Abs(db.Extmax.X - db.Extmin.X);
                double dy = Math.Abs(db.Extmax.Y - db.Extmin.Y);
                // The larger of the two extent sides decides. Example: a 12000 by 8000 drawing has
                // span 12000 and is treated as millimeters, while a span of 100 stays unitless;
                // both bounds are exclusive.
                double span = Math.Max(dx, dy);

                // 如果范围 > 250 且 < 10,000,000，视为mm
                if (span > 250 && span < 10_000_000)
                {
                    return ("mm", 0.001);
                }
            }
            catch { }

            // This is reached when reading the extents throws or the span is outside the open
            // range.
            return ("unitless", 1.0);
        }

        /// <summary>
        /// 从 INSUNITS 值获取单位信息
        /// </summary>
        internal static (string unitName, double toMeters) GetUnitInfoFromInsUnits(int insUnits)
        {
            // Each code maps to a name and a factor that multiplies drawing values into meters.
            // Example: code 4 gives millimeters with factor 0.001. Codes outside 0 to 20 get
            // unitless with factor 1.0.
            return insUnits switch
            {
                0 => ("unitless", 1.0),
                1 => ("inches", 0.0254),
                2 => ("feet", 0.3048),
                3 => ("miles", 1609.344),
                4 => ("mm", 0.001),
                5 => ("cm", 0.01),
                6 => ("m", 1.0),
                7 => ("km", 1000.0),
                8 => ("microinches", 0.0254e-6),
                9 => ("mils", 0.0254e-3),
                10 => ("yards", 0.9144),
                11 => ("angstroms", 1e-10),
                12 => ("nanometers", 1e-9),
                13 => ("microns", 1e-6),
                14 => ("decimeters", 0.1),
                15 => ("decameters", 10.0),
                16 => ("hectometers", 100.0),
                17 => ("gigameters", 1e9),
                18 => ("astronomical", 149597870700.0),
                19 => ("lightyears", 9.4607304725808e15),
                20 => ("parsecs", 3.085677581491367e16),
                _ => ("unitless", 1.0)
            };
        }

        /// <summary>
        /// 获取单位比例（直接返回比例值）
        /// </summary>
        public static double GetUnitScaleToMeters(Database db)
        {
            // Each wrapper reruns the full lookup, including the system variable read and the
            // extent heuristic.
            return GetDrawingUnitScale(db).toMeters;
        }

        /// <summary>
        /// 获取单位名称
        /// </summary>
        public static string GetUnitName(Database db)
        {
            return GetDrawingUnitScale(db).unitName;
        }

        /// <summary>
        /// 将图纸坐标值转换为米
        /// </summary>
        /// <param name="value">图纸坐标值</param>
        /// <param name="db">数据库对象</param>
        /// <returns>米单位的值</returns>
        public static double ToMeters(double value, Database db)
        {
            double scale = GetUnitScaleToMeters(db);
            // Example: 6000 in a millimeter drawing times 0.001 gives 6.0 meters.
            return value * scale;
        }

        /// <summary>
        /// 将米转换为图纸单位
        /// </summary>
        /// <param name="valueInMeters">米单位的值</param>
        /// <param name="db">数据库对象</param>
        /// <returns>图纸单位的值</returns>
        public static double FromMeters(double valueInMeters, Database db)
        {
            double scale = GetUnitScaleToMeters(db);
            // Division reverses ToMeters, so 6.0 meters becomes 6000 in a millimeter drawing; a
            // zero scale would return the value unchanged.
            return scale != 0 ? valueInMeters / scale : valueInMeters;
        }

        /// <summary>
        /// 获取当前图纸单位的字符串描述
        /// </summary>
        public static string GetCurrentUnitsString()
        {
            try
            {
                // 尝试从当前文档获取单位
                var doc = Application.DocumentManager.MdiActiveDocument;
                // The active-document path goes through the full lookup, so an unset unit can
                // still be inferred as millimeters.
                if (doc?.Database != null)
                {
                    return GetUnitName(doc.Database);
                }
            }
            catch { }

            // 回退：直接读取系统变量
            try
            {
                // This fallback maps the raw code directly, so code 0 reports unitless with no
                // extent check.
                var sysUnits = Application.GetSystemVariable("INSUNITS");
                if (sysUnits != null)
                {
                    var unitInfo = GetUnitInfoFromInsUnits(Convert.ToInt32(sysUnits));
                    return unitInfo.unitName;
                }
            }
            catch { }

            // Both lookups failed or returned null.
            return "unitless";
        }

        /// <summary>
        /// 获取当前图纸单位比例（用于转换）
        /// </summary>
        public static double GetCurrentUnitScale()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc?.Database != null)
                {
                    // The active-document path uses the same full lookup as GetCurrentUnitsString.
                    return GetUnitScaleToMeters(doc.Database);
                }
            }
            catch { }

            // 回退
            try
            {
                var sysUnits = Application.GetSystemVariable("INSUNITS");
                if (sysUnits != null)
                {
                    // As in GetCurrentUnitsString, the raw-code fallback skips the millimeter
                    // heuristic.
                    var unitInfo = GetUnitInfoFromInsUnits(Convert.ToInt32(sysUnits));
                    return unitInfo.toMeters;
                }
            }
            catch { }

            // With no document and no readable variable, drawing units are treated as meters.
            return 1.0;
        }
    }
}
