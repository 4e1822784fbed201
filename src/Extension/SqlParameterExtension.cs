/*
 * Builds a comma-separated list of SQL parameter placeholders.
 */
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;

namespace Valvidor.Domain.Extension
{
    public static class SqlParameterExtension
    {
        public static string GetStringParameterKeys(this IEnumerable<SqlParameter> sqlParameters)
        {
            // For parameters named Id and Name this returns "@Id, @Name"; an empty sequence gives
            // an empty string.
            return string.Join(
                ", ",
                sqlParameters.Select(x => "@" + x.ParameterName)
            );
        }
    }
}
