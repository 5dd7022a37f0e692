using System.Linq.Expressions;

namespace NationalInstruments.Skyline.TagIngestion
{
    /// <summary>
    /// An expression visitor that facilitates checking for the existence of a key before filtering
    /// </summary>
    public class PropertiesExpressionVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Modify expressions to guard properties filters.
        /// </summary>
        /// <param name="expression">The Expression for which to add the guard.</param>
        /// <returns>The modified Expression.</returns>
        public Expression Modify(Expression expression)
        {
            return Visit(expression);
        }
        /// <summary>
        /// Modify properties filters to include a ContainsKey check
        /// </summary>
        /// <param name="node">The expression for which to handle properties filters</param>
        /// <returns>The modified expression</returns>
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            if (InsertPropertiesContainsKeyCheckCall(node, out var expression))
            {
                return expression;
            }

            return base.VisitMethodCall(node);
        }

        /// <summary>
        /// Modify binary expression properties filters to include a ContainsKey check
        /// </summary>
        /// <param name="node">The binary expression for which to handle properties filters</param>
        /// <returns>The updated expression</returns>
        protected override Expression VisitBinary(BinaryExpression node)
        {
            if (InsertPropertiesContainsKeyCheckBinary(node, out var expression))
            {
                return expression;
            }

            return base.VisitBinary(node);
        }

        /// <summary>
        /// Wraps boolean properties checks in the ContainsKey checks- does not change non-boolean.
        /// </summary>
        /// <param name="node">The node that is possibly a properties check</param>
        /// <param name="expression">If successful, outputs the updated method call to perform a ContainsKey check</param>
        /// <returns>True if a properties call, false otherwise</returns>
        private static bool InsertPropertiesContainsKeyCheckCall(MethodCallExpression node, out Expression expression)
        {
            expression = null;
            if (!IsBooleanPropertiesCall(node, out var containsKeyCheck))
            {
                return false;
            }

            // AndAlso short-circuits, so the item lookup is reached only after the null and
            // ContainsKey checks pass.
            expression = Expression.AndAlso(containsKeyCheck, node);

            return true;
        }

        /// <summary>
        /// Detects whether this node is a boolean-valued method call made on a properties item access,
        /// such as datasource.Properties[key].Method(...).
        /// </summary>
        /// <param name="node">The node that is possibly a member expression containing a boolean properties check.</param>
        /// <param name="expression">If successful, outputs the updated expression that includes a null and ContainsKey check </param>
        /// <returns>Whether or not a boolean properties call was found.</returns>
        private static bool IsBooleanPropertiesCall(MethodCallExpression node, out Expression expression)
        {

            expression = null;

            var possibleExpression = node.Object;
            if (possibleExpression?.NodeType != ExpressionType.Call)
            {
                return false;
            }

            // Only boolean calls are wrapped, since the guard is joined to the call with AndAlso.
            if (node.Type.Name != "Boolean")
            {
                return false;
            }
            if (!IsPropertiesMethod((MethodCallExpression)possibleExpression, out var member, out var constant))
            {
                return false;
            }

            expression = BuildNullAndContainsKeyExpression(member, constant, false);

            return true;
            
        }

        /// <summary>
        /// Modifies properties filters to include a null and ContainsKey check
        /// </summary>
        /// <param name="node">The node that is possibly a properties call</param>
        /// <param name="isNegative">True if this boolean check is negated</param>
        /// <param name="expression">If successful, outputs the updated expression, including null and ContainsKey checks</param>
        /// <returns>Whether or not a properties check was found</returns>
        private static bool IsPropertiesCall(MethodCallExpression node, bool isNegative, out Expression expression)
        {

            expression = null;

            var objectExpression = node.Object;
            if (objectExpression?.NodeType != ExpressionType.Call)
            {
                return false;
            }


            if (!IsPropertiesMethod((MethodCallExpression)objectExpression, out var member, out var constant))
            {
                return false;
            }

            expression = BuildNullAndContainsKeyExpression(member, constant, isNegative);

            return true;

        }

        /// <summary>
        /// Modifies binary expression properties filters to include a null and ContainsKey check
        /// </summary>
        /// <param name="node">The node that is possibly a binary expression properties call</param>
        /// <param name="expression">If successful, outputs the updated expression, including null and ContainsKey checks</param>
        /// <returns>Whether or not a binary properties check was found</returns>
        private static bool InsertPropertiesContainsKeyCheckBinary(BinaryExpression node, out Expression expression)
        {
            expression = null;
            // Handles comparisons where either side reads a Properties item directly or calls a
            // method on one.
            if (!IsPropertiesBinary(node, out var newExpression, out var isNegative))
            {
                return false;
            }

            // For "!=", a missing key or null Properties satisfies the filter through OrElse; for
            // "==", the guard must pass first. For example, Properties["a"] != "x" becomes
            // (Properties == null || !Properties.ContainsKey("a")) || Properties["a"] != "x".
            expression =  isNegative ? Expression.OrElse(newExpression, node) : Expression.AndAlso(newExpression, node);

            return true;
        }

        /// <summary>
        /// Modifies binary expressions with properties filters to include null and ContainsKey checks.
        /// </summary>
        /// <param name="node">The binary expression that is possibly a properties call.</param>
        /// <param name="expression">If successful, outputs the updated binary expression, including null and ContainsKey checks.</param>
        /// <param name="isNegative">If successful, outputs whether or not the binary equality is a not check.</param>
        /// <returns>Whether or not a binary properties check was found.</returns>
        private static bool IsPropertiesBinary(BinaryExpression node, out Expression expression, out bool isNegative)
        {
            expression = null;
            isNegative = false;
            var left = node.Left as MethodCallExpression; // left will be null if left is not a method call
            var right = node.Right as MethodCallExpression; // right will be null if right is not a method call
            if (left == null && right == null)
            {
                return false;
            }

            // A comparison without an operator method never counts as negative.
            isNegative = node.Method?.Name == "op_Inequality"; // not equals(!=) replaces equals(==) when isNegative is true (true when !=)

            
            var leftExpression = GetUpdatedExpression(left, isNegative);
            var rightExpression = GetUpdatedExpression(right, isNegative);

            if (leftExpression == null && rightExpression == null)
            {
                return false;
            }

            // When both sides read Properties items, both guards are required together for "==";
            // for "!=", either missing key satisfies the filter.
            if (leftExpression != null && rightExpression != null)
            {
                expression = isNegative ? Expression.OrElse(leftExpression, rightExpression) : Expression.AndAlso(leftExpression, rightExpression);
            }
            else if (leftExpression != null)
            {
                expression = leftExpression;
            }
            else
            {
                expression = rightExpression;
            }

            return true;
        }

        /// <summary>
        /// Adds null and ContainsKey checks to a properties call filter.
        /// </summary>
        /// <param name="methodCallExpression">The method call expression for which to perform a properties filter check.</param>
        /// <param name="isNegative">Whether or not the binary expression is a not check.</param>
        /// <returns>The null and ContainsKey check expression, or null if no properties access was found.</returns>
        private static Expression GetUpdatedExpression(MethodCallExpression methodCallExpression, bool isNegative)
        {

            Expression expression = null;

            //if the method call is not null, check if it is a 'properties' call and try to add the ContainsKey check as well
            if (methodCallExpression != null)
            {

                // if it is a call on a properties item, then we need to check for ContainsKey as well as null
                if (IsPropertiesCall(methodCallExpression, isNegative, out var propertiesCheck))
                {
                    expression = propertiesCheck;
                }
                else if (IsPropertiesMethod(methodCallExpression, out var member, out var key)) // if it's a simple properties item access
                {
                    // we need to perform the null check and the <properties>.ContainsKey(<key>) check
                    // to do this, we use the member node and the key argument node to build the expression with the appropriate filters
                    expression = BuildNullAndContainsKeyExpression(member, key, isNegative);
                }
            }

            return expression;
        }

        /// <summary>
        /// Determines if the method call expression being evaluated is a properties call (specifically "get_Item")
        /// </summary>
        /// <param name="node">The method call expression to evaluate</param>
        /// <param name="member">If the method call expression is a properties call, outputs the member access portion of the expression</param>
        /// <param name="constant">If the method call expression is a poroperties call, outputs the properties key, the argument of the item access</param>
        /// <returns>Whether or not the method call is a properties item access.</returns>
        private static bool IsPropertiesMethod(MethodCallExpression node, out Expression member, out Expression constant)
        {
            member = null;
            constant = null;
            // Matches only single-argument get_Item calls on a member named Properties; indexers
            // with more arguments or on other members are left alone.
            if (node.Arguments.Count != 1)
            {
                return false;
            }

            if (node.Method.Name != "get_Item") // check for properties call only
            {
                return false;
            }


            // confirm it is a member access to properties
            Expression objectExpression = node.Object;
            if (objectExpression?.NodeType != ExpressionType.MemberAccess)
            {
                return false;
            }

            var memberAccessExpression = objectExpression as MemberExpression;
           
            var maMember = memberAccessExpression?.Member;

            if (maMember == null || maMember.Name != "Properties")
            {
                return false;
            }

            // match found, save the member and constant to the out parameters
            member = memberAccessExpression;
            constant = node.Arguments[0];
            return true;
        }

        /// <summary>
        /// Builds a filter that ANDs an ensured null check with a ContainsKey check
        /// Example input: (datasource.properties != null) && (datasource.properties.ContainsKey("key"))
        /// Example input: (datasource.properties == null) || (!datasource.properties.ContainsKey("key"))
        /// </summary>
        /// <param name="member">The properties access member expression.</param>
        /// <param name="constant">The constant expression- used as the properties key.</param>
        /// <param name="isNegative">Whether or not the binary expression is a not check.</param>
        /// <returns>The generated filter to ensure the properties key exists and are not null.</returns>
        private static Expression BuildNullAndContainsKeyExpression(Expression member, Expression constant, bool isNegative)
        {
            if (isNegative)
            {
                return BuildNegativeNullAndContainsKeyExpression(member, constant);
            }

            var nulltest = Expression.NotEqual(member, Expression.Constant(null));
            
            // ContainsKey is resolved by name on the member's type at build time; if that type has
            // no such method, Expression.Call throws.
            var containsKeyCall = Expression.Call(member, "ContainsKey", null, constant); // generate a call to datasource.Properties.ContainsKey(constant), constant is the properties key

            return Expression.AndAlso(nulltest, containsKeyCall);
        }
        
        /// <summary>
        /// Builds a filter that ORs an ensured null check with a fasly ContainsKey check
        /// Example input: (datasource.properties == null) || (!datasource.properties.ContainsKey("key"))
        /// </summary>
        /// <param name="member">The properties access member expression.</param>
        /// <param name="constant">The constant expression- used as the properties key.</param>
        /// <returns>The generated filter for a missing properties key.</returns>
        private static Expression BuildNegativeNullAndContainsKeyExpression(Expression member, Expression constant)
        {
            var nulltest = Expression.Equal(member, Expression.Constant(null));

            var containsKeyCall = Expression.Call(member, "ContainsKey", null, constant); // generate a call to datasource.Properties.ContainsKey(constant), constant is the properties key
            var notContainsKey = Expression.Not(containsKeyCall);

            return Expression.OrElse(nulltest, notContainsKey);
        }
    }
}
