using System.Linq.Expressions;
using System.Reflection;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.TagIngestion
{
    /// <summary>
    /// An expression visitor that facilitates wildcard matching on the path field of datasources
    /// </summary>
    public class PathMatchesExpressionVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Modify expressions to handle wildcards on path filters.
        /// </summary>
        /// <param name="expression">The Expression for which to handle wildcards.</param>
        /// <returns>The modified Expression.</returns>
        public Expression Modify(Expression expression)
        {
            return Visit(expression);
        }

        /// <summary>
        /// Modify path filters to use wildcard matching logic.
        /// </summary>
        /// <param name="node">The Expression for which to handle wildcards.</param>
        /// <returns>The modified Expression.</returns>
        protected override Expression VisitBinary(BinaryExpression node)
        {
            if (TryReplacePathEquals(node, out var expression))
            {
                return expression;
            }

            return base.VisitBinary(node);
        }

        /// <summary>
        /// Rewrites a Path comparison against a wildcard constant into
        /// IsWildcardQueryMatch(pattern, path) == isEquality, so "!=" becomes a non-match test.
        /// </summary>
        private static bool TryReplacePathEquals(BinaryExpression node, out Expression expression)
        {
            expression = null;
            if (!IsPathWildcardEquals(node, out var member, out var constant, out var isEquality))
            {
                return false;
            }

            // Replace filter with IsWildcardQueryMatch(path, datasource.Path) == isEquality.
            var methodInfo = typeof(RegexUtility).GetMethod(nameof(RegexUtility.IsWildcardQueryMatch),
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    CallingConventions.Standard,
                    new[] {typeof(string), typeof(string)},
                    null);
            // If the helper method cannot be found, the comparison is left unchanged and visiting
            // continues normally.
            if (methodInfo == null)
            {
                return false;
            }

            expression = Expression.Equal(Expression.Call(methodInfo, constant, member), Expression.Constant(isEquality));
            return true;
        }

        /// <summary>
        /// Determines if the Binary expression is an equality or inequality check on a property path that contains wildcards.
        /// </summary>
        /// <param name="node">The expression, containing the equality check, to check for equality.</param>
        /// <param name="member">If successful, outputs the Path member of the datasource access.</param>
        /// <param name="constant">If successful, outputs the constant value the Path member is compared to.</param>
        /// <param name="isEquality">If successful, outputs whether the binary is an equality statement or an inequality statement.</param>
        private static bool IsPathWildcardEquals(BinaryExpression node, out MemberExpression member, out ConstantExpression constant, out bool isEquality)
        {
            member = null;
            constant = null;
            isEquality = false;
            // Only comparisons bound to an operator method, such as string ==, have a Method;
            // comparisons of primitive types have none and are not rewritten.
            if (node.Method == null)
            {
                return false;
            }

            if (node.Method.Name == "op_Equality")
            {
                isEquality = true;
            }
            else if (node.Method.Name != "op_Inequality")
            {
                return false;
            }

            var left = node.Left;
            var right = node.Right;
            // The constant may sit on either side of the comparison; both orders are accepted.
            if (IsPathMemberAccess(left) && IsConstantWithWildcard(right))
            {
                member = (MemberExpression)left;
                constant = (ConstantExpression)right;
                return true;
            }

            if (IsPathMemberAccess(right) && IsConstantWithWildcard(left))
            {
                member = (MemberExpression)right;
                constant = (ConstantExpression)left;
                return true;
            }

            return false;
        }

        private static bool IsPathMemberAccess(Expression node)
        {
            return node.NodeType == ExpressionType.MemberAccess && ((MemberExpression)node).Member.Name == "Path";
        }
        private static bool IsConstantWithWildcard(Expression node)
        {
            // A null constant or a value without "*" is not treated as a wildcard pattern.
            return node.NodeType == ExpressionType.Constant && (((ConstantExpression)node).Value?.ToString()?.Contains("*") ?? false);
        }
    }
}
