/*
 * Shows request arranging with FluentRequest. ShopArranger registers a rule set for each request
 * type. A rule set gives the endpoint, the method, constant query and header values, per-property
 * parameters, and optional custom body and header builders. RequestsExample.Run has the arranger
 * turn a quotes request and an order into request contents. Print lists each content's method,
 * endpoint and parameters.
 */
using System;
using System.Collections.Generic;
using FluentRequest;
using FluentRequest.Mapping;
using FluentRequest.Parameters;
using FluentRequest.Parameters.Body;
using FluentRequest.Parameters.Header;
using FluentRequest.Parameters.Query;
using FluentRequest.Rules;

class QuotesRequest { public string Symbol; public int Depth; public DateTime? From; }
class PlaceOrder { public string Symbol; public decimal Amount; public double Price; }

/// <summary>
/// Configure receives the rule book on which every request type's rules are registered.
/// </summary>
class ShopArranger : RequestArranger
{
    class Quotes : IRequestConfiguration<QuotesRequest>
    {
        public void Configure(IRequestRuleBuilder<QuotesRequest> rule)
        {
            rule.HasEndpoint("/v1/quotes").HasConstantParameter("format", "json").HasConstantHeader("Accept", "application/json");
            rule.HasParameter(r => r.Symbol).WithName("symbol");
            rule.HasParameter(r => r.Depth).IncludeDefaults();
            rule.HasParameter(r => r.From).SerializedUsing(d => d.Value.ToString("yyyy-MM-dd"));
        }
    }

    /// <summary>
    /// This class both configures the order request and builds its body and headers, passing itself
    /// to HasBodyBuiltBy and HasHeadersBuiltBy.
    /// </summary>
    class Order : IRequestConfiguration<PlaceOrder>, IBodyMapper<PlaceOrder>, IHeaderMapper
    {
        public void Configure(IRequestRuleBuilder<PlaceOrder> rule) =>
            rule.HasEndpoint("/v1/orders").HasMethod(RequestMethod.POST).HasBodyBuiltBy(this).HasHeadersBuiltBy(this);

        public BodyParameter CreateBodyFor(PlaceOrder o) => new BodyParameter("order", $"{o.Symbol}:{o.Amount}@{o.Price}");

        /// <summary>
        /// Content-Length is the number of characters in the body text that CreateBodyFor returns,
        /// not a byte count. X-Route joins the method and the endpoint it is handed with a space.
        /// </summary>
        public IReadOnlyList<HeaderParameter> CreateHeaders(string endpoint, RequestMethod method, IReadOnlyList<QueryParameter> query, BodyParameter body) =>
            new[] { new HeaderParameter("Content-Length", body.Value.Length.ToString()), new HeaderParameter("X-Route", method + " " + endpoint) };
    }

    /// <summary>
    /// Apply returns the book, so both configurations are registered in a single chain.
    /// </summary>
    protected override void Configure(IRequestRuleBook book) => book.Apply(new Quotes()).Apply(new Order());
}

static class RequestsExample
{
    static void Print(IRequestContent content)
    {
        Console.WriteLine($"{content.Method} {content.EndPoint}");
        foreach (RequestParameter p in content.AllParameters)
            Console.WriteLine($"  {p.Type,-6} {p.Name} = {p.Value}");
    }

    public static void Run()
    {
        var arranger = new ShopArranger();
        // Depth is left at 0 and From is set, so the output shows how these two configured
        // parameters come out.
        Print(arranger.Arrange(new QuotesRequest { Symbol = "BTCUSD", From = new DateTime(2026, 12, 1) }));
        Print(arranger.Arrange(new PlaceOrder { Symbol = "ETHUSD", Amount = 2.5m, Price = 3120.5 }));
    }
}
