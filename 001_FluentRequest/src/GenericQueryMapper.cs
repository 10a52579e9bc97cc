/*
 * Builds a request's query parameters from a list of per-property parameter mappers. The
 * constructor rejects any list in which two mappers have the same Name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentRequest.Mapping;
using FluentRequest.Parameters.Query;

namespace FluentRequest
{
    internal sealed class GenericQueryMapper<TRequest> : Accessors.IQueryMapper<TRequest>
    {
        private readonly IReadOnlyList<Accessors.IQueryParameterMapper<TRequest>> _factories;

        public GenericQueryMapper(IReadOnlyList<Accessors.IQueryParameterMapper<TRequest>> factories)
        {
            // Each name used by more than one mapper appears here once: two mappers named page
            // give the single entry page. The exception message lists these names one per line.
            string[] propertyWithCollidingName = factories
                .GroupBy(factory => factory.Name)
                .Where(groupByName => groupByName.Count() > 1)
                .Select(groupByName => groupByName.Key)
                .ToArray();
            
            if (propertyWithCollidingName.Length > 0)
            {
                throw new ArgumentException($"Two or more query parameters with the same name "
                                            + $"are defined in {string.Join("\n", propertyWithCollidingName)}",
                    "Please use the WithQueryParameter overload to map the conflicting parameter manually");
            }

            _factories = factories;
        }

        public IReadOnlyList<QueryParameter> CreateQuery(TRequest request)
        {
            // Mappers run in list order, and those returning null are dropped. An empty mapper
            // list gives an empty array.
            return _factories
                .Select(factory => factory.CreateParameter(request))
                .Where(parameter => parameter != null)
                .ToArray();
        }

    }
}
