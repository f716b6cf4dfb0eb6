/*
 * Carries the shared state of one code-generation pass over ExpressionBuilder nodes. It holds the
 * program text being built, a map from text offsets to the builders that wrote them, the
 * identifiers already given to builders, and a queue of assignments to emit later. GetUniqueName
 * and GetUID hand out names and numbers that do not repeat within the pass. ProcessOutOfOrder
 * drains the queued assignments into Program.
 */
namespace SLPatcher
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public class ExpressionBuilderState
    {
        ExpressionBuildContext buildContext;
        public ExpressionBuildContext BuildContext
        {
            get
            {
                return this.buildContext;
            }
        }
        public string Namespace;
        public string ArgumentTie="()";
        /// <summary>
        /// Names handed out so far, kept separately for each name class, so the same template can
        /// be reused in different classes.
        /// </summary>
        Dictionary<object, HashSet<string> > UniqueNames = new Dictionary<object,HashSet<string>>();
        public List<System.Tuple<int, ExpressionBuilder>> DebugSourceMap = new List<System.Tuple<int, ExpressionBuilder>>();

        public Dictionary<ExpressionBuilder, string> KnownExpressions = new Dictionary<ExpressionBuilder, string>();
        public StringBuilder Program = new StringBuilder();

        public List<System.Tuple<ExpressionBuilder, ExpressionBuilder>> OutOfOrder = new List<System.Tuple<ExpressionBuilder, ExpressionBuilder>>();

        public ExpressionBuilderState(string ns, ExpressionBuildContext context)
        {
            this.buildContext = context;
            this.Namespace = ns;
        }

        /// <summary>
        /// Returns the template itself the first time it is asked for in a class. After that it
        /// appends a counter starting at 2, so three calls with "tmp" give "tmp", "tmp2" and
        /// "tmp3".
        /// </summary>
        public string GetUniqueName(object nameclass, string template)
        {
            if(UniqueNames.ContainsKey(nameclass))
            {
                string ret = template;
                int idx = 2;
                while (UniqueNames[nameclass].Contains(ret))
                {
                     ret = string.Format("{0}{1}",template, idx);
                     idx++;
                }
                UniqueNames[nameclass].Add(ret);
                return ret;
            }
            else
            {
                UniqueNames.Add(nameclass, new HashSet<string>());
                UniqueNames[nameclass].Add(template);
                return template;
            }
        }


        int counter = 0;
        /// <summary>
        /// Uses pre-increment, so the first id is 1 and 0 is never returned.
        /// </summary>
        public int GetUID()
        {
            return ++counter;
        }

        /// <summary>
        /// Handles queued pairs first-in, first-out, and each pair's builder must already have an
        /// identifier in KnownExpressions. The loop checks Count on every pass, so pairs queued
        /// while an expression is being built are drained too.
        /// </summary>
        public void ProcessOutOfOrder()
        {
            while (OutOfOrder.Count > 0)
            {
                var tpl = OutOfOrder.ElementAt(0);
                OutOfOrder.RemoveAt(0);
                string ident = KnownExpressions[tpl.Item1];
                KnownExpressions.Remove(tpl.Item1);
                // Records the offset where this assignment starts, so a position in the text can
                // be traced back to the builder that wrote it.
                DebugSourceMap.Add(System.Tuple.Create(Program.Length, tpl.Item1));
                Program.AppendFormat("{0} = {1}\n", ident, tpl.Item1.BuildExpression(this, tpl.Item2));
            }
        }

        public void ProcessOutOfOrder(ExpressionBuilder node)
        {
            // Iterates over a copy because matching pairs are removed from OutOfOrder inside the
            // loop. Pairs for node that are queued during the loop stay in the queue.
            foreach (var tpl in new List<System.Tuple<ExpressionBuilder, ExpressionBuilder>>(OutOfOrder.Where((tpl) => tpl.Item1==node)))
            {
                OutOfOrder.Remove(tpl);
                string ident = KnownExpressions[tpl.Item1];
                KnownExpressions.Remove(tpl.Item1);
                DebugSourceMap.Add(System.Tuple.Create(Program.Length, tpl.Item1));
                Program.AppendFormat("{0} = {1}\n", ident, tpl.Item1.BuildExpression(this, tpl.Item2));
            }
        }


   }
}
