/*
 * Extends the sample browser parameters with a list of column filters and carries that list
 * through binary serialization. GetObjectData writes the base data, a version number and the
 * filter list, and the private constructor reads the same keys back. Save serializes the whole
 * object with BinaryFormatter and turns failures into BSTierException. The FilterList property
 * creates an empty list on first use, so callers never get null from it.
 */
using System;
using System.Data;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using Sherpa.SherpaBSTier;
using Topos.ToposExceptions;


namespace BelveVel.Data
{
    [Serializable()]
    public class MonitorBrowserParam : SampleBrowserParam, ISerializable
    {
        private ColFilterList mFilterList;

        /// <summary>
        /// Written under "MonitorBrowserVersion" on every save.
        /// </summary>
        private int mVersion = 1;

        public MonitorBrowserParam():base ()
        {
        }

        /// <summary>
        /// Called by the formatter on deserialization; its keys must match those GetObjectData
        /// writes. FilterList may come back null, in which case the property creates a new list on
        /// first use.
        /// </summary>
        private MonitorBrowserParam(SerializationInfo info, StreamingContext ctxt)
                : base(info, ctxt)
        {
            int version = info.GetInt32("MonitorBrowserVersion");
            mFilterList = (ColFilterList)info.GetValue("FilterList", typeof(ColFilterList));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            base.GetObjectData(info, ctxt);

            info.AddValue("MonitorBrowserVersion", this.mVersion);
            // An empty list is stored as null and the field is cleared too, so saving also drops
            // an empty list from this instance.
            if (mFilterList != null && mFilterList.Count > 0)
            {
                info.AddValue("FilterList", mFilterList);
            }
            else
            {
                mFilterList = null;

                info.AddValue("FilterList", null);
            }
        }

        // Unique Properties -------------------------

        public ColFilterList FilterList
        {
            get
            {
                if (mFilterList == null)
                {
                    mFilterList = new ColFilterList();
                }
                return mFilterList;
            }
        }

        public void DeleteFilterList()
        {
            mFilterList = null;
        }

        public ColFilterList GetNewFilterList()
        {
            // Replaces any existing list, discarding its entries, and returns the new empty one.
            return mFilterList = new ColFilterList();
        }

        public override void Save(Stream stream)
        {
            try
            {
                BinaryFormatter formatter = new BinaryFormatter();
                // Serializes this object, base-class state included, through GetObjectData.
                formatter.Serialize(stream, this);
            }
            catch (SerializationException e)
            {
                throw new BSTierException("Failed Saving Session Query params", e);
            }
            catch (TargetInvocationException e)
            {
                throw new BSTierException("Failed Saving Session Query params", e);
            }
            catch (SystemException e)
            {
                // Catches the remaining SystemException types; exceptions outside the three caught
                // kinds pass through unwrapped.
                throw new BSTierException("Failed Saving Session Query Params", e);
            }
        }
        
    }

}
