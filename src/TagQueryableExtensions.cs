/*
 * Applies a projection string to a tag query as a Select. The string is parsed by
 * System.Linq.Dynamic.Core against the query's element type, rewritten by a NullPropagatingVisitor
 * set up with three value types, and then passed to the query provider.
 */
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Dynamic.Core.Exceptions;
using System.Linq.Expressions;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

namespace NationalInstruments.Skyline.TagIngestion
{
    internal static class TagQueryableExtensions
    {
        public static IQueryable ApplyProjection(this IQueryable<TagWithValues> objects, string projection)
        {
            var nullPropagatingVisitor = new NullPropagatingVisitor(
                typeof(TimestampedValue),
                typeof(AggregateValue),
                typeof(TypedValue));
            // Passing null as the result type lets the parser infer it from the projection text
            // itself.
            var dynamicLambda = DynamicExpressionParser.ParseLambda(false, objects.ElementType, null, projection);
            var dynamicExpression = nullPropagatingVisitor.VisitAndConvert(dynamicLambda, "ApplyProjection");
            // Builds Queryable.Select with the element type and the lambda's body type, quoting
            // the lambda so the provider receives it as an expression tree. The result is an
            // untyped IQueryable because its element type is known only at runtime.
            var selector = Expression.Call(typeof(Queryable), "Select",
                new[] { objects.ElementType, dynamicExpression.Body.Type },
                objects.Expression, Expression.Quote(dynamicExpression));
            return objects.Provider.CreateQuery(selector);
        }
    }
}
