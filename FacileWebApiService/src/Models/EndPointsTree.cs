/*
 * Node of a permission tree: the aut_ flags hold the insert, update, delete, view and three
 * special rights for endpoint aut_cod_end, and subitems holds child nodes, null by default.
 */
using System.Collections.Generic;

namespace FacileWebApiService.Models
{
	public class EndPointsTree
	{
        public int      aut_cod_end			{ get; set; } = 0;
        public bool		aut_insert			{ get; set; } = false;
        public bool		aut_update			{ get; set; } = false;
        public bool		aut_delete			{ get; set; } = false;
        public bool		aut_view			{ get; set; } = false;
        public bool		aut_special1		{ get; set; } = false;
        public bool		aut_special2		{ get; set; } = false;
        public bool		aut_special3		{ get; set; } = false;
        public string   end_desc            { get; set; } = "";
        public IList<EndPointsTree> subitems { get; set; } = null;
    }
}
