using Autodesk.AutoCAD.DatabaseServices;

namespace RaldaRix.Services
{
    /// <summary>
    /// Area units for room labels and the drawing-unit conversions behind them. Lengths come from
    /// the INSUNITS table in <see cref="UnitUtils"/>, so both classes share one table.
    /// </summary>
    public static class Units
    {
        public enum AreaUnits
        {
            SquareMeters,
            SquareFeet,
            SquareYards,
            SquareCentimeters,
            SquareMillimeters,
            SquareInches,
            ModelUnitsSquared
        }

        /// <summary>
        /// Meters per drawing unit. Unitless and unknown codes give 1.0, as in the UnitUtils table.
        /// </summary>
        public static double LengthUnitToMeters(UnitsValue units)
        {
            return UnitUtils.GetUnitInfoFromInsUnits((int)units).toMeters;
        }

        /// <summary>
        /// Multiplies an area in square drawing units into the chosen units. Example: a millimeter
        /// drawing in square meters gives (0.001 / 1)² = 1e-6. Model units squared is always 1.
        /// </summary>
        public static double AreaFactor(Database db, AreaUnits units)
        {
            if (units == AreaUnits.ModelUnitsSquared)
            {
                return 1.0;
            }

            var target = units switch
            {
                AreaUnits.SquareFeet => UnitsValue.Feet,
                AreaUnits.SquareYards => UnitsValue.Yards,
                AreaUnits.SquareCentimeters => UnitsValue.Centimeters,
                AreaUnits.SquareMillimeters => UnitsValue.Millimeters,
                AreaUnits.SquareInches => UnitsValue.Inches,
                _ => UnitsValue.Meters
            };
            var ratio = LengthUnitToMeters(db?.Insunits ?? UnitsValue.Undefined) / LengthUnitToMeters(target);
            return ratio * ratio;
        }

        /// <summary>
        /// The unit labels the area settings store ("sq.m", "sq.ft" ...), as the Add Area command
        /// reads them; an unknown label gives square meters.
        /// </summary>
        public static AreaUnits ParseAreaUnits(string units)
        {
            return units switch
            {
                "sq.ft" => AreaUnits.SquareFeet,
                "sq.yd" => AreaUnits.SquareYards,
                "sq.cm" => AreaUnits.SquareCentimeters,
                "sq.mm" => AreaUnits.SquareMillimeters,
                "sq.in" => AreaUnits.SquareInches,
                "model-units²" => AreaUnits.ModelUnitsSquared,
                _ => AreaUnits.SquareMeters
            };
        }
    }
}
