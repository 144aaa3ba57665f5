/*
 * Orders MovimentiDb entries by mov_row ascending, for use in sorting.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.Web;
using FacileWebApiService.Models;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.ViewModel
{
    internal class MovimentiComparer : IComparer<MovimentiDb>
    {
        public int Compare(MovimentiDb x, MovimentiDb y)
        {
            // A null on either side counts as equal, so Compare does not throw; for example,
            // mov_row 3 against 7 gives -1.
            if (x == null || y == null)
                return 0;
            if (x.mov_row == y.mov_row)
                return 0;
            if (x.mov_row < y.mov_row)
                return -1;
            return 1;
        }
    }

}
