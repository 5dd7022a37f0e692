using System.Linq.Expressions;
using System.Reflection;

namespace NationalInstruments.Skyline.TagIngestion
{
    /// <summary>
    /// Expression visitor for querying tag metadata.
    /// </summary>
    public class KeywordsExpressionVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Modify an expression containing the tag "Keywords" member.
        /// </summary>
        /// <param name="expression">The expression to modify</param>
        /// <returns>The modified expression</returns>
        public Expression Modify(Expression expression)
        {
            return Visit(expression);
        }

        /// <summary>
        /// Visit a method call expression. If the expression
        /// involves a call on the Tag.Keywords member, modify the expression to
        /// add a null check.
        /// </summary>
        /// <param name="node">The expression node</param>
        /// <returns>The modified method call expression</returns>
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            if (InsertKeywordsNullCheck(node, out Expression expression))
            {
                return expression;
            }
            return base.VisitMethodCall(node);
        }
        
        /// <summary>
        /// Visit a binary expression. If the expression
        /// involves a call on the Tag.Keywords member, modify the expression to
        /// add a null check.
        /// </summary>
        /// <param name="node">The expression node</param>
        /// <returns>The modified binary expression</returns>
        protected override Expression VisitBinary(BinaryExpression node)
        {
            if (InsertKeywordsNullCheck(node, out Expression expression))
            {
                return expression;
            }
            return base.VisitBinary(node);
        }

        /// <summary>
        /// Insert a null check into the expression, if used with "Keywords"
        /// </summary>
        /// <param name="node">The method call node</param>
        /// <param name="expression">The modified expression</param>
        private static bool InsertKeywordsNullCheck(MethodCallExpression node, out Expression expression)
        {
            expression = null;
            // Only boolean calls are wrapped, because AndAlso needs bool operands on both sides; a
            // call such as Where inside a chain is guarded by the call that ends the chain.
            if (node.Type != typeof(bool) || !IsKeywordsMethod(node, out var member))
            {
                return false;
            }
            // AndAlso short-circuits, so when Keywords is null the call is skipped and the result
            // is false.
            expression = Expression.AndAlso(Expression.NotEqual(member, Expression.Constant(null)), node);
            return true;
        }

        private static bool InsertKeywordsNullCheck(BinaryExpression node, out Expression expression)
        {
            expression = null;
            // Only boolean comparisons are wrapped, because AndAlso needs bool operands on both
            // sides.
            if (node.Type != typeof(bool))
            {
                return false;
            }
            MethodCallExpression left = node.Left as MethodCallExpression;
            MethodCallExpression right = node.Right as MethodCallExpression;

            // Only a call directly on either side is checked; the left side takes precedence when
            // both match.
            if (left != null && IsKeywordsMethod(left, out Expression member))
            {
                expression = Expression.AndAlso(Expression.NotEqual(member, Expression.Constant(null)), node);
                return true;
            }
            if (right != null && IsKeywordsMethod(right, out member))
            {
                // A null Keywords makes the whole comparison false, even for a test like
                // Contains(x) == false.
                expression = Expression.AndAlso(Expression.NotEqual(member, Expression.Constant(null)), node);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check if a method call is being done on the "Keywords" member. Passes back the name of the member this expression is being performed on
        /// </summary>
        /// <param name="node">The method call node</param>
        /// <param name="member">The member that the method is being performed on</param>
        private static bool IsKeywordsMethod(MethodCallExpression node, out Expression member)
        {
            member = null;
            // Extension methods such as Enumerable.Contains take the collection as their first
            // argument, so that is where Keywords is looked for.
            if (node.Arguments.Count < 1)
            {
                return false;        
            }

            var callExpr = node.Arguments[0];
            // A chain such as Where(...).Any() is followed down to the collection it starts from.
            while (callExpr is MethodCallExpression inner && inner.Arguments.Count > 0)
            {
                callExpr = inner.Arguments[0];
            }
            if (callExpr.NodeType != ExpressionType.MemberAccess)
            {
                return false;
            }

            MemberExpression expr = callExpr as MemberExpression;
            MemberInfo memberInfo = expr?.Member;

            // Matched by member name only, so any member called Keywords on any type is treated
            // the same way.
            if (memberInfo == null || memberInfo.Name != "Keywords")
            {
                return false;
            }
            member = expr;
            return true;
        }
    }
}
