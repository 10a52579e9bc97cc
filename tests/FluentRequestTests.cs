/*
 * Drives the FluentRequest arranger through small rule configurations and checks the
 * IRequestContent it returns. Rule wraps a lambda as an IRequestConfiguration for Req, and
 * Arranger passes a lambda the rule book. Arrange combines the two and arranges a sample request,
 * with Name "ab" and Page 2 unless one is given. Mapper supplies a body and both kinds of header
 * mapper, so the output shows what each mapper receives. The facts cover endpoint and method
 * defaults, query naming and serialization, header and parameter order, reuse of a base type's
 * rule, and the exceptions for invalid rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentRequest;
using FluentRequest.Mapping;
using FluentRequest.Parameters.Body;
using FluentRequest.Parameters.Header;
using FluentRequest.Parameters.Query;
using FluentRequest.Rules;
using Xunit;

public class FluentRequestTests
{
    /// <summary>
    /// Text is a method, not a field, and is used to show that a parameter must select a member.
    /// </summary>
    public class Req { public string Name; public int Page; public bool Flag; public string Text() => Name; }
    public class SubReq : Req { }
    class Upper : IValueStringifier<string> { public string Stringify(string v) => v.ToUpperInvariant(); }

    class Rule : IRequestConfiguration<Req>
    {
        public Action<IRequestRuleBuilder<Req>> Body;
        public void Configure(IRequestRuleBuilder<Req> b) => Body(b);
    }

    /// <summary>
    /// The untyped header mapper reports method, endpoint, query count and body value. The typed
    /// one joins the request's Name with the body's name. The body is named b and holds the Page
    /// number.
    /// </summary>
    class Mapper : IHeaderMapper, IHeaderMapper<Req>, IBodyMapper<Req>
    {
        public IReadOnlyList<HeaderParameter> CreateHeaders(string e, RequestMethod m, IReadOnlyList<QueryParameter> q, BodyParameter b) =>
            new[] { new HeaderParameter("u", $"{m} {e} {q.Count} {b.Value}") };
        public IReadOnlyList<HeaderParameter> CreateHeaders(Req r, string e, RequestMethod m, IReadOnlyList<QueryParameter> q, BodyParameter b) =>
            new[] { new HeaderParameter("t", r.Name + b.Name) };
        public BodyParameter CreateBodyFor(Req r) => new BodyParameter("b", r.Page.ToString());
    }

    class Arranger : RequestArranger
    {
        public Action<IRequestRuleBook> Rules;
        protected override void Configure(IRequestRuleBook book) => Rules(book);
    }

    /// <summary>
    /// A new Arranger is built for every call, so rules applied in one test never reach another.
    /// </summary>
    static IRequestContent Arrange(Action<IRequestRuleBuilder<Req>> rule, Req req = null) =>
        new Arranger { Rules = b => b.Apply(new Rule { Body = rule }) }.Arrange(req ?? new Req { Name = "ab", Page = 2 });

    static string Query(IRequestContent c) => string.Join("&", c.Query.Select(p => p.Name + "=" + p.Value));

    [Fact]
    public void ArrangeGivesEndpointAndMethod()
    {
        var content = Arrange(b => b.HasEndpoint("/e"));
        // With only an endpoint set, the method is GET, there are no query parameters or headers,
        // and the body is null.
        Assert.Equal(("/e", RequestMethod.GET, 0, 0, null), (content.EndPoint, content.Method, content.Query.Count, content.Headers.Count, content.Body));
        Assert.Equal(RequestMethod.PUT, Arrange(b => b.HasEndpoint("/e").HasMethod(RequestMethod.PUT)).Method);
    }

    [Fact]
    public void QueryParameters()
    {
        // Constant parameters come first, then members in the order declared. Each member
        // parameter takes the member's name unless WithName is given.
        Assert.Equal("c=1&Name=ab&Page=2", Query(Arrange(b => { b.HasEndpoint("/").HasConstantParameter("c", "1"); b.HasParameter(r => r.Name); b.HasParameter(r => r.Page); })));
        // Name "ab" goes through Upper to give AB, and Page 2 through the lambda to give #2. Flag
        // false is a default value and appears only because of IncludeDefaults.
        Assert.Equal("n=AB&p=#2&f=False", Query(Arrange(b =>
        {
            b.HasEndpoint("/");
            b.HasParameter(r => r.Name).WithName("n").SerializedUsing<Upper>();
            b.HasParameter(r => r.Page).WithName("p").SerializedUsing(v => "#" + v);
            b.HasParameter(r => r.Flag).WithName("f").IncludeDefaults();
        })));
        // The second SerializedUsing replaces the first, so the identity lambda wins and the value
        // stays lowercase ab.
        Assert.Equal("x=ab", Query(Arrange(b => { b.HasEndpoint("/"); b.HasParameter(r => r.Name).WithName("x").SerializedUsing(new Upper()).SerializedUsing(v => v); })));
        // A new Req has a null Name and a Page of 0. Both are defaults, so no query parameter is
        // emitted.
        Assert.Equal("", Query(Arrange(b => { b.HasEndpoint("/"); b.HasParameter(r => r.Name); b.HasParameter(r => r.Page); }, new Req())));
        // A constant parameter and a member parameter both named Page clash and are refused.
        Assert.Throws<ArgumentException>(() => Arrange(b => { b.HasEndpoint("/").HasConstantParameter("Page", "1"); b.HasParameter(r => r.Page); }));
    }

    [Fact]
    public void HeadersInOrder()
    {
        var content = Arrange(b => b.HasEndpoint("/h").HasMethod(RequestMethod.POST).HasConstantHeader("k", "v").HasBodyBuiltBy(new Mapper())
            .HasHeadersBuiltBy((IHeaderMapper<Req>)new Mapper()).HasHeadersBuiltBy((IHeaderMapper)new Mapper()).HasConstantParameter("q", "1"));
        // Trace: the constant header gives k:v. The typed mapper gives ab + b = abb. The untyped
        // mapper sees POST, /h, one query parameter and body value 2. It counts the q parameter
        // even though q is added after it in the chain.
        Assert.Equal("k:v t:abb u:POST /h 1 2", string.Join(" ", content.Headers.Select(h => h.Name + ":" + h.Value)));
        // AllParameters lists the query parameters, then the headers, then the body.
        Assert.Equal("Query Header Header Header Body", string.Join(" ", content.AllParameters.Select(p => p.Type)));
    }

    [Fact]
    public void DerivedTypeUsesBaseRule()
    {
        // HasSameRuleAs makes SubReq use Req's rule, so a SubReq with Page 4 gets /base and body
        // value 4.
        var arranger = new Arranger { Rules = b => b.Apply(new Rule { Body = r => r.HasEndpoint("/base").HasBodyBuiltBy(new Mapper()) }).RequestType<SubReq>().HasSameRuleAs<Req>() };
        var content = arranger.Arrange(new SubReq { Page = 4 });
        Assert.Equal(("/base", "4"), (content.EndPoint, content.Body.Value));
    }

    [Fact]
    public void WrongInputRefused()
    {
        // A rule with no endpoint fails when the request is arranged.
        Assert.Throws<InvalidOperationException>(() => Arrange(b => b.HasMethod(RequestMethod.GET)));
        Assert.Throws<ArgumentNullException>(() => Arrange(b => b.HasEndpoint(null)));
        Assert.Throws<ArgumentException>(() => Arrange(b => b.HasEndpoint("/").HasConstantParameter(" ", "v")));
        Assert.Throws<ArgumentException>(() => Arrange(b => b.HasEndpoint("/").HasConstantParameter("n", "")));
        Assert.Throws<ArgumentException>(() => Arrange(b => b.HasEndpoint("/").HasConstantHeader("", "v")));
        // An empty header value is refused, and the exception names headerValue as its parameter.
        Assert.Equal("headerValue", Assert.Throws<ArgumentException>(() => Arrange(b => b.HasEndpoint("/").HasConstantHeader("h", ""))).ParamName);
        Assert.Throws<ArgumentException>(() => Arrange(b => b.HasEndpoint("/").HasParameter(r => r.Name).WithName(" ")));
        Assert.Throws<ArgumentNullException>(() => Arrange(b => b.HasEndpoint("/").HasParameter(r => r.Name).SerializedUsing((Func<string, string>)null)));
        Assert.Throws<ArgumentNullException>(() => Arrange(b => b.HasEndpoint("/").HasHeadersBuiltBy((IHeaderMapper)null)));
        Assert.Throws<ArgumentNullException>(() => Arrange(b => b.HasEndpoint("/").HasBodyBuiltBy(null)));
        Assert.Throws<InvalidOperationException>(() => Arrange(b => b.HasEndpoint("/").HasParameter(r => r.Text())));
        var rule = new Rule { Body = b => b.HasEndpoint("/") };
        // Applying the same configuration object twice is refused.
        Assert.Throws<ArgumentException>(() => new Arranger { Rules = b => b.Apply(rule).Apply(rule) }.Arrange(new Req()));
    }
}
