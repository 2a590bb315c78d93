/*
 * Keeps app-wide state: whether the marketplace license is a trial, the days left in a five-day
 * trial timed from a stamp in isolated storage, and a byte of bit flags. The
 * run-under-locked-screen option is loaded lazily on first read and saved as one boolean, while
 * the deactivated flag lives only in memory.
 */
using System;
using System.Windows.Controls;
using System.IO.IsolatedStorage;
using System.IO;
using Microsoft.Phone.Marketplace;

namespace VelroZa
{
    public class AppStates
    {
        /// <summary>
        /// Each member is a distinct bit sharing one byte; opt_loaded marks that the option needs
        /// no further load from disk.
        /// </summary>
        enum EnumStateFlag : byte
        {
            none = 0,
            opt_loaded = 0x80,
            opt_run_under_locked_screen = 0x40,
            app_deactivated = 0x01,
        };

        /// <summary>
        /// Stays true until UpdateTrialState queries the license.
        /// </summary>
        bool m_bIsTrial = true;
        EnumStateFlag m_enStateFlags;

        public AppStates()
        {
        }
        public bool IsTrial()
        {
            return m_bIsTrial;
        }
        public void UpdateTrialState()
        {
            LicenseInformation LicenseInfo = new LicenseInformation();
            m_bIsTrial = LicenseInfo.IsTrial();
        }
        /// <summary>
        /// The first call stores the current time as file-time text and returns 5. Later calls
        /// return 5 minus the elapsed days, so a stamp 2.5 days old gives 2.5. At zero or below the
        /// file is emptied, so every later call returns 0, as does any exception.
        /// </summary>
        public double GetTrialDayCount()
        {
            try
            {
                double StartupDayCount = 0.0f;
                using (IsolatedStorageFile FileSys = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (FileSys.FileExists(@"system.dat"))
                    {
                        string StrFileTime;
                        AppUtil.LoadTextFromFile(@"system.dat", out StrFileTime, FileSys);
                        if (string.IsNullOrEmpty(StrFileTime))
                        {
                            return 0.0f;
                        }
                        // The stamp is UTC file time, converted to local time so it matches
                        // DateTime.Now.
                        StartupDayCount = 5.0f - (DateTime.Now - DateTime.FromFileTimeUtc(long.Parse(StrFileTime)).ToLocalTime()).TotalDays;
                        if (StartupDayCount > 5.0f) // indicates invalid file data; anyway, treat it as not-in-trial
                        {
                            return 0.0f;
                        }
                        if (StartupDayCount <= 0.0f)
                        {
                            AppUtil.SaveTextToFile(@"system.dat", string.Empty, FileSys);
                        }
                        return StartupDayCount;
                    }
                    else
                    {
                        AppUtil.SaveTextToFile(@"system.dat", DateTime.Now.ToFileTimeUtc().ToString(), FileSys);
                    }
                    return 5.0f;
                }
            }
            catch
            {
            }
            return 0.0f;
        }

        bool IsSet(EnumStateFlag enFlag)
        {
            return (m_enStateFlags & enFlag) != 0 ? true : false;
        }
        void Set(EnumStateFlag enFlag, bool bSet = true)
        {
            if (bSet)
            {
                m_enStateFlags |= enFlag;
            }
            else
            {
                m_enStateFlags &= ~enFlag;
            }
        }

        /// <summary>
        /// Reads the one boolean that SaveOptions writes. A missing or unreadable file leaves the
        /// option unchanged, and opt_loaded is set anyway so the file is tried only once.
        /// </summary>
        void LoadOptions()
        {
            try
            {
                using (IsolatedStorageFile FileSys = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    using (BinaryReader reader = new BinaryReader(FileSys.OpenFile(DefaultValues.FileName_AppOptions, FileMode.Open)))
                    {
                        SET_OptRunUnderLockedScreen(reader.ReadBoolean());
                        reader.Close();
                    }
                }
            }
            catch
            {
            }
            Set(EnumStateFlag.opt_loaded);
        }

        /// <summary>
        /// Reading through ISSET_OptRunUnderLockedScreen first loads the stored value if it was
        /// never read, so an untouched option is written back unchanged.
        /// </summary>
        public void SaveOptions()
        {
            try
            {
                using (IsolatedStorageFile FileSys = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    BinaryWriter writer = new BinaryWriter(FileSys.OpenFile(DefaultValues.FileName_AppOptions, FileMode.Create));
                    writer.Write(ISSET_OptRunUnderLockedScreen());

                    writer.Close();
                }
            }
            catch
            {
            }
        }

        public bool ISSET_AppDeactivated()
        {
            return IsSet(EnumStateFlag.app_deactivated);
        }

        public void SET_AppDeactivated(bool bSet)
        {
            Set(EnumStateFlag.app_deactivated, bSet);
        }

        public bool ISSET_OptRunUnderLockedScreen()
        {
            if (!IsSet(EnumStateFlag.opt_loaded))
            {
                LoadOptions();
            }
            return IsSet(EnumStateFlag.opt_run_under_locked_screen);
        }

        /// <summary>
        /// Marking the options as loaded keeps a later read from replacing this value with the one
        /// on disk.
        /// </summary>
        public void SET_OptRunUnderLockedScreen(bool bSet)
        {
            Set(EnumStateFlag.opt_run_under_locked_screen, bSet);
            Set(EnumStateFlag.opt_loaded);
        }
    }
}
