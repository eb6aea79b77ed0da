using System;
using Sherpa.SherpaBSTier;
using System.Collections;

namespace BelveVel.Data
{

//|1008|	3/13/08 - Changed method for getting type name.
//         Corrected some sql in ^browerdata^
//|1042|  DataTypeName now reads Iris and Sapphire.
//         Deleted backward compatible IrisName.
//|1044|  Made revisions to support Sapphire database name changes.
//|1046|	Added handling for case where no parameters are set when Browser Data sets is refresh
//|1047| Improved perfomance for accessing Methods Table
//|1049| Use parameterized OleDb command.
//|1166| Added FilterTextSV method demanded by #1150
//|1169| Added MultiSample Selections changes
//|1172| Integrated CirosIrisData.cs SampleBrowserParam.cs AddInManager.cs CirosSampleAccess.cs
//|1172| CirosResultsRepeatAccess.cs CirosMethodAccess.cs CirosRepeatValuesAccess.cs together as one file

	#region Class AddInManager
	/// <summary>
	/// AddInManager is the dispatcher class for the main Iris
	/// DataAccess class
	/// </summary>
	public class AddInManager: IAddInMgr
	{
		public AddInManager ()
		{
		}

		#region GetDataTypeList
		/// <summary>
		/// Returns a list of strings which specify which data AddIns this AddIn object manages.
		/// </summary>
		/// <returns>ArrayList of data type names</returns>
		public ArrayList GetDataTypeList()
		{
			ArrayList dataTypes = new ArrayList();
			// These names must match the strings tested in GetBSTier exactly, or that lookup
			// returns null.
			dataTypes.Add("SAV Database");
			dataTypes.Add("Monitor");
			return dataTypes;
		}
		#endregion

		#region GetBSTier
		/// <summary>
		/// Returns a BSTier object for the data type specified
		/// </summary>
		/// <param name="bsTierInfo">BSTierInfo</param>
		/// <returns>BSTier</returns>
		public BSTier GetBSTier(BSTierInfo bsTierInfo)
		{
			BSTier result = null;
			// CompareTo uses the current culture rather than ordinal comparison. A null
			// DataTypeName throws NullReferenceException.
			if (bsTierInfo.DataTypeName.CompareTo("SAV Database") == 0)
			{
				//This calls the constructor below.
				result = new BSTCirosDB();
			}
			else if (bsTierInfo.DataTypeName.CompareTo("Monitor") == 0)
			{
				result = new BSTMonitor();
			}
			// Null for any unrecognized data type name, so callers must check it.
			return result;
		}
		#endregion

		public byte[] GetWhat()
		{ 
			byte[] wh = new byte[48]; // placeholder key bytes
			return wh;
		}
	}
	#endregion
}
