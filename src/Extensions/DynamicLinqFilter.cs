/*
 * Builds boolean filter expressions by chaining lambdas. And and Or fold a list of predicates into
 * one. Compose does the joining: ParameterRebinder rewrites the second lambda's parameters to the
 * first's, so both bodies share one parameter list. True, False and Start give seed predicates to
 * fold onto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Platform.Extensions;
namespace Platform.Extensions
{
    public static class DynamicLinqFilter
    {
        /// <summary>
        /// Parameters are paired by position, so second must have at least as many parameters as
        /// first. The merged body is wrapped in a new lambda over first's parameters only.
        /// </summary>
        public static Expression<T> Compose<T>(this Expression<T> first, Expression<T> second, Func<Expression, Expression, Expression> merge)
        {
            Expression secondBody = ParameterRebinder.ReplaceParameters(first.Parameters.Select((f, i) => new { f, s = second.Parameters[i] }).ToDictionary(p => p.s, p => p.f), second.Body);

            return Expression.Lambda<T>(merge(first.Body, secondBody), first.Parameters);
        }

        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> first, params Expression<Func<T, bool>>[] seconds)
        {
            foreach (Expression<Func<T, bool>> second in seconds)
            {
                // A null accumulator is replaced by the next item, and null items after that are
                // skipped. E.g. null.And(a, null, b) gives a combined with b, and input that is
                // all null returns null.
                if (first == null)
                    first = second;
                else if (second != null)
                    first = first.Compose(second, Expression.And);
            }

            return first;
        }

        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> first, params Expression<Func<T, bool>>[] seconds)
        {
            foreach (Expression<Func<T, bool>> second in seconds)
            {
                if (first == null)
                    first = second;
                else if (second != null)
                    first = first.Compose(second, Expression.Or);
            }

            return first;
        }

        public static Expression<Func<T, bool>> False<T>() => e => false;

        public static Expression<Func<T, bool>> True<T>() => e => true;

        public static Expression<Func<T, bool>> Start<T>(Func<T, bool> filter) => e => filter(e);

        private class ParameterRebinder : ExpressionVisitor
        {
            private readonly Dictionary<ParameterExpression, ParameterExpression> map;

            /// <summary>
            /// A null map becomes an empty one, so visiting leaves every parameter as it is.
            /// </summary>
            public ParameterRebinder(Dictionary<ParameterExpression, ParameterExpression> map) => this.map = map ?? new Dictionary<ParameterExpression, ParameterExpression>();

            public static Expression ReplaceParameters(Dictionary<ParameterExpression, ParameterExpression> map, Expression exp) => new ParameterRebinder(map).Visit(exp);

            protected override Expression VisitParameter(ParameterExpression p)
            {
                if (map.TryGetValue(p, out ParameterExpression replacement))
                    p = replacement;

                return base.VisitParameter(p);
            }
        }
    }
}
