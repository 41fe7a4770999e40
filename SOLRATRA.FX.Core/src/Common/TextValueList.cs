/*
 * Label-to-int pairs for the tempo and duration choices. The list that is passed in is stored, not
 * copied.
 */
using System.Collections.Generic;

namespace SOLRATRA.FX.Core.Common
{
    public sealed class TextValueList
    {
        public IList<KeyValuePair<string, int>> Values { get; }

        public TextValueList(IList<KeyValuePair<string, int>> values)
        {
            Values = values;
        }
    }
}
