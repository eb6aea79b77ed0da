/*
 * Declares the contract for monitoring data access by row ID, including range loading and control
 * over connection error messages.
 */
using Topos.TPDataTier;
using Sherpa.BSTierInterface;
using System.Data;

namespace BelveVel.Data
{
    public interface IGetDataMonitor
    {
        int GetLastRow(DataTable tbl, ISetupParams brParam);
        int GetRowCount(DataTable tbl, ISetupParams brParam, int fromID);
        int GetDataRowRange(DataTable tbl, ISetupParams brParam, int fromID, int toID);
        void ClearSQLStatments();
        bool RestrictConnectionErrorMsg { get; set; }
    }
}
