using System;
using System.Linq;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.TagIngestion
{
    /// <summary>
    /// Modifies an expression to add in null checks.
    /// </summary>
    public class NullPropagatingVisitor : ExpressionVisitor
    {
        private readonly Type[] _nullableTypes;

        /// <summary>
        /// Constructs the visitor
        /// </summary>
        /// <param name="nullableTypes">The types that should be checked for null</param>
        public NullPropagatingVisitor(params Type[] nullableTypes)
        {
            _nullableTypes = nullableTypes;
        }

        /// <summary>
        /// Modify a expression by adding in null checks
        /// </summary>
        /// <param name="expression">The expression to modify</param>
        /// <returns>The expression with null checks</returns>
        public Expression Modify(Expression expression)
        {
            return Visit(expression);
        }

        /// <summary>
        /// Visit nodes of the expression looking for member accesses
        /// </summary>
        /// <param name="node">The expression node</param>
        /// <returns>The modified expression node</returns>
        protected override Expression VisitMember(MemberExpression node)
        {
            // node.Expression is null for static members, which are left as they are.
            if (node.Expression != null && _nullableTypes.Contains(node.Expression.Type))
            {
                // Example: with Tag in the list, tag.Path becomes tag == null ? null : tag.Path,
                // and an int member becomes 0 instead of throwing.
                return Expression.Condition
                (
                    Expression.Equal(Visit(node.Expression), Expression.Constant(null)),
                    Expression.Constant(GetDefaultValue(node.Type), node.Type),
                    node
                );
            }
            // Only the inner object is visited before the null test, so chained accesses get their
            // own checks.
            return base.VisitMember(node);
        }

        private static object GetDefaultValue(Type type)
        {
            if (!type.IsValueType)
            {
                return null;
            }
            return Activator.CreateInstance(type);
        }
    }
}
