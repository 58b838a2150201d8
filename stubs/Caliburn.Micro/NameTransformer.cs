// Stand-in for Caliburn.Micro 3: the rules that turn a view model's type name into its view's,
// written from the callers (Bootstrapper maps each toast model to its control). The rule added last
// is tried first.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Caliburn.Micro
{
    public class NameTransformer
    {
        private readonly List<KeyValuePair<Regex, string>> _rules = new List<KeyValuePair<Regex, string>>();

        public void AddRule(string replacePattern, string replaceValue) =>
            _rules.Add(new KeyValuePair<Regex, string>(new Regex(replacePattern), replaceValue));

        internal IEnumerable<string> Transform(string source) =>
            Enumerable.Reverse(_rules).Where(rule => rule.Key.IsMatch(source)).Select(rule => rule.Key.Replace(source, rule.Value));
    }
}
