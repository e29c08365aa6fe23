/*
 * Collects almanac, ephemeris, health and IONUTC replies from one DCOL handler into a single
 * shared store and answers queries about them. The subscribed event handler replaces any stored
 * entry with the same PRN and concrete type. As a result, each satellite of each system keeps only
 * its latest almanac and ephemeris. RequestAlmanacs needs the source to be set first: it writes
 * the requests, then polls IsCompleteAlmanac while replies arrive through the event. SaveAlmanacs
 * writes what was collected, and GLONASS almanacs look up their matching ephemeris here while
 * saving.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Brimeto.LORVAREL.GNSS;

namespace Brimeto.LORVAREL.GNSS
{
    public class AlmanacManager
    {
        /// <summary>
        /// Created on the first read of Instance. The private constructor leaves no other way to
        /// get one, so GLONASSAlmanac.Save and every caller share this store.
        /// </summary>
        static AlmanacManager m_This;
        List<Almanac> m_Almanacs;
        /// <summary>
        /// Only the latest health and IONUTC replies are kept. Both stay null until one arrives,
        /// and IsCompleteAlmanac needs both.
        /// </summary>
        HealthConfig m_HealthConfig;
        IONUTC m_IONUTC;
        List<Ephemeris> m_Ephemerides;
        DCOLHandler m_DCOLHandler;

        public int AlmanacCount { get { return m_Almanacs.Count; } }

        public static AlmanacManager Instance
        {
            get
            {
                if (m_This == null)
                    m_This = new AlmanacManager();
                return m_This;
            }
        }

        /// <summary>
        /// Setting a new source detaches from the previous handler first, so replies from only one
        /// handler land here. Setting null detaches without attaching anything.
        /// </summary>
        public DCOLHandler RETSVDATASource
        {
            set
            {
                if (m_DCOLHandler != null)
                    m_DCOLHandler.RETSVDATA -= DCOLHandler_RETSVDATA;
                m_DCOLHandler = value;
                if (m_DCOLHandler != null)
                    m_DCOLHandler.RETSVDATA += DCOLHandler_RETSVDATA;
            }
        }

        private void Print(byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
            }
        }

        /// <summary>
        /// Runs from the handler's RETSVDATA event under the lock. Almanacs and ephemerides are
        /// keyed by PRN and exact type, so GPS PRN 5 and GLONASS PRN 5 coexist, while a second GPS
        /// PRN 5 replaces the first.
        /// </summary>
        private void DCOLHandler_RETSVDATA(object sender, RETSVDATAEventArgs svData)
        {
            lock (this)
            {
                switch (svData.SubType)
                {
                    case DCOL.RETSVDATA_GPSALMANACEX:
                        // Removing before adding keeps at most one entry per PRN and type. The new
                        // entry goes to the end, so list order follows arrival order.
                        int index = m_Almanacs.FindIndex(p => p.SV_PRN == svData.PRN && p.GetType() == typeof(GPSAlmanac));
                        if (index >= 0)
                            m_Almanacs.RemoveAt(index);
                        GPSAlmanac gpsAlm = new GPSAlmanac(svData.PRN, svData.Data);
                        m_Almanacs.Add(gpsAlm);
                        break;

                    case DCOL.RETSVDATA_GLONASSALMANAC:
                        index = m_Almanacs.FindIndex(p => p.SV_PRN == svData.PRN && p.GetType() == typeof(GLONASSAlmanac));
                        if (index >= 0)
                            m_Almanacs.RemoveAt(index);
                        GLONASSAlmanac gloAlm = new GLONASSAlmanac(svData.PRN, svData.Data);
                        m_Almanacs.Add(gloAlm);
                        break;

                    case DCOL.RETSVDATA_GALILEOALMANAC:
                        index = m_Almanacs.FindIndex(p => p.SV_PRN == svData.PRN && p.GetType() == typeof(GalileoAlmanac));
                        if (index >= 0)
                            m_Almanacs.RemoveAt(index);
                        GalileoAlmanac galAlm = new GalileoAlmanac(svData.PRN, svData.Data);
                        m_Almanacs.Add(galAlm);
                        break;

                    case DCOL.RETSVDATA_GPSALMANACHEALTH:
                        m_HealthConfig = new HealthConfig(svData.Data);
                        break;

                    case DCOL.RETSVDATA_IONUTC:
                        m_IONUTC = new IONUTC(svData.Data);
                        break;

                    case DCOL.RETSVDATA_GPSEPHEMERIS:
                        index = m_Ephemerides.FindIndex(p => p.SV_PRN == svData.PRN && p.GetType() == typeof(GPSEphemeris));
                        if (index >= 0)
                            m_Ephemerides.RemoveAt(index);
                        GPSEphemeris gps = new GPSEphemeris(svData.PRN, svData.Data);
                        m_Ephemerides.Add(gps);
                        break;

                    case DCOL.RETSVDATA_GLONASSEPHEMERIS:
                        index = m_Ephemerides.FindIndex(p => p.SV_PRN == svData.PRN && p.GetType() == typeof(GlonassEphemeris));
                        if (index >= 0)
                            m_Ephemerides.RemoveAt(index);
                        GlonassEphemeris glo = new GlonassEphemeris(svData.PRN, svData.Data);
                        m_Ephemerides.Add(glo);
                        break;

                    case DCOL.RETSVDATA_GALILEOEPHEMERIS:
                        index = m_Ephemerides.FindIndex(p => p.SV_PRN == svData.PRN && p.GetType() == typeof(GalileoEphemeris));
                        if (index >= 0)
                            m_Ephemerides.RemoveAt(index);
                        GalileoEphemeris gal = new GalileoEphemeris(svData.PRN, svData.Data);
                        m_Ephemerides.Add(gal);
                        break;
                }
            }
        }

        private AlmanacManager()
        {
            m_Almanacs = new List<Almanac>();
            m_Ephemerides = new List<Ephemeris>();
        }

        /// <summary>
        /// Drops everything collected. It takes the same lock as the reply handler, so a reply
        /// cannot be half-applied across the reset.
        /// </summary>
        public void Reset()
        {
            lock (this)
            {
                m_Almanacs = new List<Almanac>();
                m_Ephemerides = new List<Ephemeris>();
                m_IONUTC = null;
                m_HealthConfig = null;
            }
        }

        /// <summary>
        /// Writes IONUTC and health first when present, then each almanac in list order, all with
        /// the same path prefix. Each object picks its own file name. GalileoAlmanac.Save throws
        /// NotSupportedException, which ends the loop and reaches the caller.
        /// </summary>
        public void SaveAlmanacs(string path)
        {
            if (m_IONUTC != null)
                m_IONUTC.Save(path);
            if (m_HealthConfig != null)
                m_HealthConfig.Save(path);

            lock (this)
            {
                foreach (Almanac alm in m_Almanacs)
                {
                    alm.Save(path);
                }
            }
        }

        public bool IsCompleteAlmanac
        {
            get
            {
                // Counts almanacs of every system together. For example, 32 GPS entries, or 20 GPS
                // plus 12 GLONASS, both satisfy it once health and IONUTC are present.
                return (m_IONUTC != null && m_HealthConfig != null && m_Almanacs.Count >= 32);
            }
        }



        /// <summary>
        /// Maps the almanac's exact type to the matching ephemeris type and returns the first
        /// ephemeris with that PRN, or null. Any other almanac type leaves ephType as Ephemeris
        /// itself, so it matches only an object whose runtime type is exactly Ephemeris. It takes
        /// no lock of its own; GetAlmanacSVs and SaveAlmanacs call it while holding the lock, which
        /// the same thread can re-enter.
        /// </summary>
        public Ephemeris GetHelperEphemeris(Almanac alm)
        {
            //Search for an ephemeris with the same PRN (and system)
            Type ephType = typeof(Ephemeris);
            if (alm.GetType() == typeof(GPSAlmanac))
                ephType = typeof(GPSEphemeris);
            if (alm.GetType() == typeof(GLONASSAlmanac))
                ephType = typeof(GlonassEphemeris);
            if (alm.GetType() == typeof(GalileoAlmanac))
                ephType = typeof(GalileoEphemeris);
            Ephemeris eph = m_Ephemerides.Find(p => p.SV_PRN == alm.SV_PRN && p.GetType() == ephType);
            return eph;
        }

        /// <summary>
        /// Clears the caller's list and refills it with one item per almanac that also has a
        /// matching ephemeris. Almanacs without one are left out.
        /// </summary>
        public void GetAlmanacSVs(List<AlmanacItem> almanacItems)
        {
            almanacItems.Clear();
            // Replies come in on the receiver's thread, so the lists are read under the same lock.
            lock (this)
            {
                foreach (Almanac alm in m_Almanacs)
                {
                    if (GetHelperEphemeris(alm) != null)
                    {
                        //We have ephemeris for this one
                        bool isGPS = (alm.GetType() == typeof(GPSAlmanac));
                        // Galileo is listed as Galileo; anything else that is not GPS is GLONASS.
                        // Only GLONASS carries an FDMA channel.
                        bool isGalileo = (alm.GetType() == typeof(GalileoAlmanac));
                        almanacItems.Add(new AlmanacItem(isGPS ? GNSS.System.GPS : isGalileo ? GNSS.System.Galileo : GNSS.System.GLONASS,
                                                         (byte)alm.SV_PRN,
                                                         (byte)(isGPS || isGalileo ? 0 : (alm as GLONASSAlmanac).FDMA)));
                    }
                }
            }
        }
                                                                                         

        /// <summary>
        /// Blocks the calling thread while the event handler stores replies. It writes every
        /// request, sleeps 500 ms, then checks IsCompleteAlmanac every 100 ms until it is true or
        /// the deadline passes, and returns its final value. The deadline counts from before the
        /// requests are written, but the first sleep always happens, so a 200 ms duration still
        /// blocks about 500 ms.
        /// </summary>
        public bool RequestAlmanacs(TimeSpan duration)
        {
            if (m_DCOLHandler == null)
                return false;

            DateTime start = DateTime.Now;
            DateTime endTime = start + duration;

            for (byte prn = GPS.MinimumSVNum; prn <= GPS.MaximumSVNum; prn++)
                m_DCOLHandler.GETSVDATA(DCOL.GETSVDATA_GPSALMANACEX, prn, 0);  //GPS
            // GLONASS data is requested for PRNs 52 through 75. No Galileo requests are sent.
            for (byte prn = 52; prn <= 75; prn++)
                m_DCOLHandler.GETSVDATA(DCOL.GETSVDATA_GLONASSALMANAC, prn, 0);  //GLONASS

            for (byte prn = GPS.MinimumSVNum; prn <= GPS.MaximumSVNum; prn++)
                m_DCOLHandler.GETSVDATA(DCOL.GETSVDATA_GPSEPHEMERIS, prn, 0);  //GPS
            for (byte prn = 52; prn <= 75; prn++)
                m_DCOLHandler.GETSVDATA(DCOL.GETSVDATA_GLONASSEPHEMERIS, prn, 0); //GLONASS

            // Health and IONUTC are each requested once, with PRN 1.
            m_DCOLHandler.GETSVDATA(DCOL.GETSVDATA_GPSALMANACHEALTH, 1, 0);        //Health
            m_DCOLHandler.GETSVDATA(DCOL.GETSVDATA_IONUTC, 1, 0);        //IONUTC

            Thread.Sleep(500);

            while (endTime > DateTime.Now && !IsCompleteAlmanac)
            {
                Thread.Sleep(100);
            }

            return IsCompleteAlmanac;
        }
    }

    /// <summary>
    /// Summary of one almanac: its system, its PRN as SVID, and an FDMA value that GetAlmanacSVs
    /// sets to 0 for GPS and Galileo.
    /// </summary>
    public class AlmanacItem
    {
        public GNSS.System System { get; private set; }
        public byte SVID { get; private set; }
        public byte FDMA { get; private set; }

        public AlmanacItem(GNSS.System system, byte svid, byte fdma)
        {
            System = system;
            SVID = svid;
            FDMA = fdma;
        }
    }
}
