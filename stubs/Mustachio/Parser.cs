// Stand-in for Mustachio (mustache templates, not served here): Parser.Parse compiles a template
// into a function that renders a model (an IDictionary such as an ExpandoObject), handing the
// work on to Stubble.Core.
using System;
using System.Collections.Generic;
using Stubble.Core.Builders;

namespace Mustachio
{
    public static class Parser
    {
        /// <summary>
        /// The template as a function of the model: {{name}} gives the model's value HTML-escaped,
        /// {{{name}}} as it is, sections and inverted sections as mustache defines them.
        /// </summary>
        public static Func<IDictionary<string, object>, string> Parse(string template)
        {
            var renderer = new StubbleBuilder().Build();
            return model => renderer.Render(template, model);
        }
    }
}
