/*
 * Turns a predicate lambda into a WHERE clause with positional parameters. Each binary node
 * becomes a parenthesized pair, and members of the lambda parameter named by entryProperty become
 * column names. Captured or static values become @0, @1 and so on, with their values appended to
 * ParameterList in the same order. Example: c => c.appNamespace == this.appNamespace &&
 * c.contactId == this.contactId gives "WHERE ((appNamespace = @0) AND (contactId = @1))". State
 * builds up during the walk, so each instance serves one expression.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using NPoco;
using miriDor.Model.Exceptions;

namespace miriDor.Model.EntityCore
{
    class SQLExpressionVisitor : ExpressionVisitor, ISQLExpressionResult
    {
        public String SQLWhereStatement { get; set; }

        public List<Object> ParameterList { get; set; }

        public String ResultProperty { get; set; }

        /// <summary>
        /// Depth of member accesses being resolved. A value becomes a parameter only at depth 0, so
        /// in a chain like closure.item.Name only the final Name value is added.
        /// </summary>
        private int CallFromMember = 0;

        private int ParamCounter = 0;

        /// <summary>
        /// Set by VisitParameter when the lambda parameter is reached, and consumed by the
        /// enclosing member to emit its column name.
        /// </summary>
        private bool IsResultProperty = false;

        public SQLExpressionVisitor(string entryProperty)
        {
            ResultProperty = entryProperty;
            SQLWhereStatement = "WHERE ";
            ParameterList = new List<Object>();
        }

        protected override Expression VisitMember(MemberExpression memberExpression)
        {
            CallFromMember++;
            var expr = Visit(memberExpression.Expression);
            CallFromMember--;

            // A member on a constant, such as a captured local or this, is evaluated right away,
            // and a null result throws LinqException. Returning a constant lets an enclosing
            // member access evaluate against it.
            if (expr is ConstantExpression)
            {
                var value = ((ConstantExpression)expr).Value;
                var member = memberExpression.Member;
                if (member is FieldInfo)
                {
                    var fieldValue = ((FieldInfo)member).GetValue(value);
                    if (fieldValue == null)
                        throw new LinqException("Null-Value suppied for member " + member.Name + "!");

                    if (CallFromMember == 0)
                    {
                        ParameterList.Add(fieldValue);
                        SQLWhereStatement += "@" + (ParamCounter++);
                    }

                    return Expression.Constant(fieldValue);
                }
                if (member is PropertyInfo)
                {
                    var propValue = ((PropertyInfo)member).GetValue(value, null);
                    if (propValue == null)
                        throw new LinqException("Null-Value suppied for member " + member.Name + "!");

                    if (CallFromMember == 0)
                    {
                        ParameterList.Add(propValue);
                        SQLWhereStatement += "@" + (ParamCounter++);
                    }

                    return Expression.Constant(propValue);
                }
            }
            else if (IsResultProperty)
            {
                // Uses the Column attribute's Name when set and the property name otherwise. The
                // entities shown use bare [Column], so names such as contactId appear in the SQL.
                var columnAttr = memberExpression.Member.GetCustomAttributes(typeof(ColumnAttribute), false);

                if (columnAttr.Length == 1 && !String.IsNullOrWhiteSpace((columnAttr[0] as ColumnAttribute).Name))
                    SQLWhereStatement += (columnAttr[0] as ColumnAttribute).Name;
                else
                    SQLWhereStatement += memberExpression.Member.Name;

                IsResultProperty = false;
            }
            else if (memberExpression.Member is FieldInfo)
            {
                // Static fields, and static readable properties below, are read with a null target
                // and parameterized the same way.
                FieldInfo fieldInfo = memberExpression.Member as FieldInfo;
                if (fieldInfo.IsStatic)
                {
                    var staticValue = fieldInfo.GetValue(null);
                    if (CallFromMember == 0)
                    {
                        ParameterList.Add(staticValue);
                        SQLWhereStatement += "@" + (ParamCounter++);
                    }
                    return Expression.Constant(staticValue);
                }
            }
            else if (memberExpression.Member is PropertyInfo)
            {
                var propInfo = memberExpression.Member as PropertyInfo;
                if (propInfo.CanRead && propInfo.GetGetMethod().IsStatic)
                {
                    var staticValue = propInfo.GetValue(null, null);
                    if (CallFromMember == 0)
                    {
                        ParameterList.Add(staticValue);
                        SQLWhereStatement += "@" + (ParamCounter++);
                    }
                    return Expression.Constant(staticValue);
                }
            }

            // Other members, such as one on a parameter not named by ResultProperty, pass through
            // unchanged and add no SQL.
            return memberExpression;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            // Matching is by the lambda parameter's name, so entryProperty must equal it, e.g. "c"
            // for c => c.contactId == x.
            if (node.Name.Equals(ResultProperty))
                IsResultProperty = true;

            return node;
        }

        protected override Expression VisitConstant(ConstantExpression node)
        {
            // Constants reached under a member access are owner objects, not values, so they add
            // nothing.
            if (CallFromMember == 0)
            {
                // Null is accepted only when the clause ends with "= " or "!= ", and the operator
                // is then rewritten. "(contactId = " becomes "(contactId IS NULL" and "(contactId
                // != " becomes "(contactId IS NOT NULL"; VisitBinary adds the closing parenthesis.
                if (node.Value == null && (!SQLWhereStatement.EndsWith("= ") && !SQLWhereStatement.EndsWith("!= ")))
                {
                    throw new LinqException("Operator not allowed with NULL values!");
                }
                else if (node.Value == null)
                {
                    if (!SQLWhereStatement.EndsWith("!= "))
                        SQLWhereStatement = SQLWhereStatement.Substring(0, SQLWhereStatement.Length - 2) + "IS ";
                    else
                        SQLWhereStatement = SQLWhereStatement.Substring(0, SQLWhereStatement.Length - 3) + "IS NOT ";

                    SQLWhereStatement += "NULL";
                }
                else
                {
                    // Non-null literals become parameters: a => a.id == 5 yields "WHERE (id = @0)"
                    // with ParameterList [5].
                    ParameterList.Add(node.Value);
                    SQLWhereStatement += "@" + (ParamCounter++);
                }
            }

            return node;

        }

        protected override Expression VisitBinary(BinaryExpression node)
        {
            //The printout would look like this:
            // WHERE (parameterName comparisonType value)

            SQLWhereStatement += "(";
            Visit(node.Left);
            // Binary node types not listed, such as Add, emit no operator, so both operands run
            // together.
            switch (node.NodeType)
            {
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                    SQLWhereStatement += " AND ";
                    break;
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    SQLWhereStatement += " OR ";
                    break;
                case ExpressionType.Equal:
                    SQLWhereStatement += " = ";
                    break;
                case ExpressionType.GreaterThan:
                    SQLWhereStatement += " > ";
                    break;
                case ExpressionType.GreaterThanOrEqual:
                    SQLWhereStatement += " >= ";
                    break;
                case ExpressionType.LessThan:
                    SQLWhereStatement += " < ";
                    break;
                case ExpressionType.LessThanOrEqual:
                    SQLWhereStatement += " <= ";
                    break;
                case ExpressionType.NotEqual:
                    SQLWhereStatement += " != ";
                    break;
            }

            Visit(node.Right);
            SQLWhereStatement += ")";
            return node;

        }
    }
}
