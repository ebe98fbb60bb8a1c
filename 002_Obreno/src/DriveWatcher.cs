/*
 * Each Refresh polls DriveInfo.GetDrives and reports changes in the set of removable, ready
 * drives, which by default must also have a DCIM folder at the root. Every letter from A to Z
 * keeps its readiness from the previous poll. A drive that becomes ready sets an insertion flag,
 * and one that becomes unready or leaves the list sets an ejection flag. Both callbacks then
 * receive the full list of currently ready drives, not only the changed ones. Refresh does nothing
 * until Start is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Threading;

namespace Obreno
{
    public class DriveWatcher
    {
        /// <summary>
        /// Both callbacks get the same list instance, which is cleared and refilled on the next
        /// poll.
        /// </summary>
        public System.Action<List<DriveInfo>> MultiInserted;
        public System.Action<List<DriveInfo>> MultiEjected;

        private const int numDrives = 26; // 'A' .. 'Z'
        private bool m_isEnable;
        /// <summary>
        /// Index 0 is A; each entry holds that letter's readiness from the last poll.
        /// </summary>
        private bool[] m_readyDrivesPrev = new bool[numDrives];
        List<DriveInfo> tmpDrives = new List<DriveInfo>();

        /// <summary>
        /// DCIM配下にないjpgファイルも処理対象とするか
        /// </summary>
        private bool m_TransferJpegInNotDCIM = false;

        public DriveWatcher()
        {
            m_isEnable = false;
            for (int n = 0; n < numDrives; n++)
            {
                m_readyDrivesPrev[n] = false;
            }
        }

        public void Start() {
            m_isEnable = true;
        }

        public void Refresh() {
            if (m_isEnable)
            {
                Fetch_();
            }
        }

        private int Name2Index(string name) {
            if( name.Length != 3 ) return -1;
            if( name[1] != ':' ) return -1;
            // "e:\" gives a negative idx1 and an idx2 of 4, so it maps to 4, the same as "E:\".
            // Any other shape returns -1 and is skipped.
            int idx1 = name[0] - 'A';
            int idx2 = name[0] - 'a';
            if( 0<=idx1 && idx1<numDrives ) return idx1;
            if( 0<=idx2 && idx2<numDrives ) return idx2;
            return -1;
        }

        private void Fetch_()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            tmpDrives.Clear();

            bool insertion_happend = false;
            bool ejection_happend = false;
            bool[] listed = new bool[numDrives];
            foreach (var d in drives)
            {
                int index = Name2Index(d.RootDirectory.FullName);
                if (index == -1)
                    continue;
                listed[index] = true;

                bool ready = d.DriveType == DriveType.Removable && d.IsReady;
                // Jpegファイルに限れば、DCIMの中になくてよい場合は、DCIMの存在評価をしない
                if(m_TransferJpegInNotDCIM == false) {
                    ready &= Directory.Exists(d.RootDirectory.FullName + "DCIM");
                }

                // Both flags can be set in one poll, so both callbacks can fire on the same
                // Refresh.
                if (ready == true && m_readyDrivesPrev[index] == false)
                    insertion_happend = true;
                if (ready == false && m_readyDrivesPrev[index] == true)
                    ejection_happend = true;
                if (ready == true)
                    tmpDrives.Add(d);
                
                m_readyDrivesPrev[index] = ready;
            }
            // A drive whose letter has left the list is ejected too.
            for (int n = 0; n < numDrives; n++)
            {
                if (!listed[n] && m_readyDrivesPrev[n])
                {
                    ejection_happend = true;
                    m_readyDrivesPrev[n] = false;
                }
            }

            if (MultiInserted != null)
            {
                if(insertion_happend)
                    MultiInserted(tmpDrives);
            }

            if (MultiEjected != null)
            {
                if(ejection_happend)
                    MultiEjected(tmpDrives);
            }
        }

        public bool TransferJpegInNotDCIM {
            get { return m_TransferJpegInNotDCIM; }
            // Changing the filter polls again at once after Start, so drives that newly pass or
            // fail it are reported immediately.
            set { m_TransferJpegInNotDCIM = value; Refresh(); }
        }
    }
}
