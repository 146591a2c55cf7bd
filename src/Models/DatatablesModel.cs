/*
 * Shape of a paged table request: a draw counter, the start offset and page length, one
 * whole-table search, a list of orderings and per-column settings, plus four extra integer
 * parameters.
 */
using System.Collections.Generic;

namespace Evtaren.Api.Models
{
    public class DatatablesModel
    {
        public int draw { get; set; }
        /// <summary>
        /// 分页开始页码
        /// </summary>
        public int start { get; set; }
        /// <summary>
        /// 分页长度
        /// </summary>
        public int length { get; set; }

        /// <summary>
        /// The same search type serves as the whole-table search here and as each column's own
        /// search in columns.
        /// </summary>
        public search search { get; set; }

        public List<order> order { get; set; }

        public List<columns> columns { get; set; }

        /// <summary>
        /// These four integer slots default to 0 when the request leaves them out.
        /// </summary>
        public int parameter1 { get; set; }
        public int parameter2 { get; set; }
        public int parameter3 { get; set; }
        public int parameter4 { get; set; }
    }

    public class columns
    {
        public string data { get; set; }
        public string name { get; set; }
        public bool searchable { get; set; }
        public bool orderable { get; set; }
        public search search { get; set; }
    }

    public class order
    {
        public int column { get; set; }
        public string dir { get; set; }
    }

    public class search
    {
        public string value { get; set; }
        public bool regex { get; set; }
    }
}
