using System.Collections.Generic;

namespace miriDor.Model.EntityCore
{
    /// <summary>
    /// Pairs a WHERE clause with its positional parameter values.
    /// </summary>
    internal interface ISQLExpressionResult
    {
        /// <summary>
        /// The SQLWhere is logic parameter names.
        /// </summary>
        string SQLWhereStatement { get; set; }


        /// <summary>
        /// The Parameter list has same position same order same names as the SQLWhere property.
        /// </summary>
        List<object> ParameterList { get; set; }
    }
}
