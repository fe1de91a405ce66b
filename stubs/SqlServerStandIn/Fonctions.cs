// Stand-in for SQL Server used by the tests and the example, not part of the library.
// The T-SQL functions that SQLite lacks, as SQLite functions. Dates are the store's text.
using System;
using System.Globalization;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal static class Fonctions
    {
        private static bool _enregistrees;

        public static void Enregistrer()
        {
            if (_enregistrees)
                return;
            SqliteFunction.RegisterFunction(typeof(GetDate));
            SqliteFunction.RegisterFunction(typeof(DateAdd));
            _enregistrees = true;
        }

        [SqliteFunction(Name = "GETDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
        private class GetDate : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                // Returns the local time as the store's date text, whereas SQL Server's GETDATE
                // returns a datetime value.
                return Valeurs.TexteDate(DateTime.Now);
            }
        }

        [SqliteFunction(Name = "DATEADD", Arguments = 3, FuncType = FunctionType.Scalar)]
        private class DateAdd : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[1] is DBNull || args[2] is DBNull)
                    return DBNull.Value;
                double n = Convert.ToDouble(args[1], CultureInfo.InvariantCulture);
                DateTime date = DateTime.Parse(args[2].ToString(), CultureInfo.InvariantCulture);
                switch (args[0].ToString().ToUpperInvariant())
                {
                    case "YEAR": case "YY": case "YYYY": date = date.AddYears((int)n); break;
                    case "MONTH": case "MM": case "M": date = date.AddMonths((int)n); break;
                    case "DAY": case "DD": case "D": date = date.AddDays((int)n); break;
                    case "HOUR": case "HH": date = date.AddHours((int)n); break;
                    case "MINUTE": case "MI": case "N": date = date.AddMinutes((int)n); break;
                    case "SECOND": case "SS": case "S": date = date.AddSeconds((int)n); break;
                    case "MILLISECOND": case "MS": date = date.AddMilliseconds((int)n); break;
                    // Quarter, week, weekday, day of year, microsecond and nanosecond are accepted
                    // by SQL Server but throw here.
                    default: throw new NotSupportedException("The SQL Server stand-in does not support the date part " + args[0] + ".");
                }
                return Valeurs.TexteDate(date);
            }
        }
    }
}
