/*
 * Holds a unit and a line name as public fields, set by the constructor and stored exactly as
 * given, null included.
 */
using System.Data.OleDb;
using Topos.ToposExceptions;
using Sherpa.DataTierInterface;
using Sherpa.BSTierInterface;
using Topos.TPDataTier;

namespace BelveVel.Data
{
    public class EleLineInfo
    {
        public string mUnit;
        public string mLineName;

        public EleLineInfo(string unit, string lineName)
        {
            this.mUnit = unit;
            this.mLineName = lineName;
        }
    }
}
