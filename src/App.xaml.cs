using System;
using System.IO.IsolatedStorage;
using System.Diagnostics;
using System.Resources;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Security.Cryptography;
using System.IO;
using Microsoft.Phone.Scheduler;



namespace VelroZa
{
    public partial class App : Application
    {
        /// <summary>
        /// Created on first access by LocalFolder. While it is still null, FreezeFolderStates
        /// treats the local folder as unused and deletes its state file instead of writing one.
        /// </summary>
        private static     ZenteTroData_LocalFolder        m_FOLDER_local    = null;
        private static     ZenteTroData_RemoteFolder       m_FOLDER_remote   = null;
                    /// <summary>
                    /// This field is public but is only created through StateFlags. Code that reads
                    /// the field directly can see null before StateFlags has been accessed for the
                    /// first time.
                    /// </summary>
                    public static AppStates              m_StateFlags      = null;

       /**
         * Return the local folder.
         */
        public static ZenteTroData_LocalFolder LocalFolder
        {
            get
            {
                // A folder that was never touched stays null, so no state is saved for it on
                // deactivation.
                if (m_FOLDER_local == null)
                {
                    m_FOLDER_local = new ZenteTroData_LocalFolder();
                }

                return m_FOLDER_local;
            }
        }

       /**
         * Return the remote folder.
         */
        public static ZenteTroData_RemoteFolder RemoteFolder
        {
            get
            {
                if (m_FOLDER_remote == null)
                {
                    m_FOLDER_remote = new ZenteTroData_RemoteFolder();
                }

                return m_FOLDER_remote;
            }
        }

        /**
         * Return the application states.
         */
        public static AppStates  StateFlags
        {
            get
            {
                if (m_StateFlags == null)
                {
                    m_StateFlags = new AppStates();
                }

                return m_StateFlags;
            }
        }

        /**
         * Allow or disallow the running under a locked screen.
         */
        public static void RunUnderLockedScreen(bool bEnable)
        {
            // Any exception raised while changing the idle mode is swallowed. Navigation handlers
            // that call this method therefore never fail because of it.
            try
            {
                // Idle detection is disabled only when the user option is on. Re-enabling it is
                // unconditional, so leaving a page always restores normal locking. The option
                // check may load the options file on its first call.
                if (bEnable == true)
                {
                    if (StateFlags.ISSET_OptRunUnderLockedScreen() == true)
			        {
				        PhoneApplicationService.Current.ApplicationIdleDetectionMode = IdleDetectionMode.Disabled;
			        }
                }
                else
		        {
			        PhoneApplicationService.Current.ApplicationIdleDetectionMode = IdleDetectionMode.Enabled;
		        }
            }
            catch
            {
            }
        }

         /**
         * Provides easy access to the root frame of the Phone Application.
         *
         * @return The root frame of the Phone Application.
         */
        public PhoneApplicationFrame RootFrame { get; private set; }


        /**
         * Constructor for the Application object.
         */
        public App()
        {
            // Global handler for uncaught exceptions. 
            UnhandledException += Application_UnhandledException;

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();
        }


        /**
         * @brief Code to execute when the application is launching (eg, from Start)
         *        This code will not execute when the application is reactivated
         * @param sender The sender of the event.
         * @param e      Event arguments.
         */
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            // A fresh launch never resumes. State files left by an earlier deactivation are
            // removed so that pages and folders cannot restore stale data.
            DeleteAllSavedStates();
        }


        /**
         * @brief Code to execute when the application is activated (brought to foreground)
         *        This code will not execute when the application is first launched
         * @param sender The sender of the event.
         * @param e      Event arguments.
         */
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // Ensure that current app actions are reactivated.
            UnfreezeFolderStates();
        }

        /**
         * @brief Code to execute when the application is deactivated (sent to background)
         *        This code will not execute when the application is closing
         * @param sender The sender of the event.
         * @param e      Event arguments.
         */
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // This is set before anything is saved. FileTransferPage.FinishItem reads the flag and
            // keeps temp files while the saved queue may still refer to them.
            StateFlags.SET_AppDeactivated(true);

            // Ensure that current app actions are cancelled.
            FreezeFolderStates();

            // Save states of current page
            if ( (RootFrame.Content as ImageViewerPage) != null )
            {
                ((ImageViewerPage)RootFrame.Content).SaveStates();
            }
            else
            if ( (RootFrame.Content as WebViewerPage) != null )
            {
                ((WebViewerPage)RootFrame.Content).SaveStates();
            }
            else
            if ( (RootFrame.Content as MediaPlayerPage) != null )
            {
                ((MediaPlayerPage)RootFrame.Content).SaveStates();
            }
            else
            if ( (RootFrame.Content as FileTransferPage) != null )
            {
                ((FileTransferPage)RootFrame.Content).SaveStates();
            }
        }


        /**
         * @brief  Code to execute when the application is closing (eg, user hit Back)
         *         This code will not execute when the application is deactivated
         * @param sender The sender of the event.
         * @param e      Event arguments.
         */
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            // After closing, the app cannot be resumed, so any saved state is discarded.
            DeleteAllSavedStates();
        }


        /**
         * @brief Code to execute if a navigation fails.
         * @param sender The sender of the event.
         * @param e      Event arguments.
         */
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            // e.Handled is not set, so the default handling of a failed navigation still applies
            // after the break.
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }


        /**
         * @brief Code to execute on Unhandled Exceptions.
         * @param sender The sender of the event.
         * @param e      Event arguments.
         */
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // e.Handled is not set, so the runtime's default unhandled-exception behaviour still
            // applies.
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }


        /**
         * @brief  Code to execute on application obscured?
         * @param  sender  The sender of the event.
         * @param  e       Event arguments.
         */
        private void RootFrame_Obscured(object sender, ObscuredEventArgs e)
        {
            // Obscured is raised, for example, when the lock screen appears. The active page is
            // told so it can pause its periodic UI updates.
            SetScreenLocked(true);
        }


        /**
         * @brief  Code to execute on application unobscured?
         * @param  sender  The sender of the event.
         * @param  e       Event arguments.
         */
        private void RootFrame_Unobscured(object sender, EventArgs e)
        {
            SetScreenLocked(false);
        }

        /**
         * @brief Sets in action the current page's locked screen.
         * @param bLocked If true locks the screen so as actions are not received.
         */
        private void SetScreenLocked(bool bLocked)
        {
            // Only these page types are notified. Any other page ignores obscure and unobscure
            // events.
            if ( (RootFrame.Content as LocalFolderViewPage) != null )
            {
                ((LocalFolderViewPage)RootFrame.Content).SetScreenLocked(bLocked);
            }
            else
            if ( (RootFrame.Content as MediaPlayerPage) != null )
            {
                ((MediaPlayerPage)RootFrame.Content).SetScreenLocked(bLocked);
            }
            else
            if ( (RootFrame.Content as FileTransferPage) != null )
            {
                ((FileTransferPage)RootFrame.Content).SetScreenLocked(bLocked);
            }
        }

        /**
         * Initializes the root frame.  Allows the root frame 
         * to be initialized without compromising testability.
         */
        private bool phoneApplicationInitialized = false;


        /**
         * Initialize the phone application.
         */
        private void InitializePhoneApplication()
        {
            // This guard prevents the frame and its handlers from being created twice.
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; 
            // this allows the splash screen to remain active until 
            // the application is actually loaded.
            RootFrame = new PhoneApplicationFrame();
            // The frame becomes RootVisual only after the first navigation completes, so the
            // splash screen stays visible until then.
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            // Avoid double-initialization
            phoneApplicationInitialized = true;

            // These handlers are attached once per App instance, after the guard flag has been
            // set.
            RootFrame.Obscured    += new System.EventHandler<ObscuredEventArgs>(RootFrame_Obscured);
            RootFrame.Unobscured  += new System.EventHandler(RootFrame_Unobscured);
        }


        /**
         * @brief Do not add any additional code to this method.
         *
         * @param sender The sender of the event.
         * @param e      Event arguments.
         */
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
            {
                RootVisual = RootFrame;
            }

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }


        /**
         * @brief Deletes all saved states.
         */
        private void DeleteAllSavedStates()
        {
	        // Each delete is guarded by FileExists. Any store error ends the method silently and
	        // leaves the remaining files in place.
	        try
            {
                using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
               {
                    if (myStore.FileExists(DefaultValues.StateFileName_LocalFolder) == true)
			        {
                        myStore.DeleteFile(DefaultValues.StateFileName_LocalFolder);
			        }

                    if (myStore.FileExists(DefaultValues.StateFileName_RemoteFolder) == true)
			        {
                        myStore.DeleteFile(DefaultValues.StateFileName_RemoteFolder);
			        }

                    if (myStore.FileExists(DefaultValues.StateFileName_FileViewer) == true)
			        {
                        myStore.DeleteFile(DefaultValues.StateFileName_FileViewer);
                    }

                   if (myStore.FileExists(DefaultValues.StateFileName_FileTransfer) == true)
			        {
                        myStore.DeleteFile(DefaultValues.StateFileName_FileTransfer);
                    }
                }
            }
            catch
            {
            }
        }


        /**
         * @brief Save application states.
         */
        private void FreezeFolderStates()
        {
	        // The outer try covers opening the store. The inner tries keep a failure in one folder
	        // from stopping the save of the other.
	        try
	        {
        		// Open the local settings store
                using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Save local folder states                
                    //--------------------------
                    try
                    {
                        BinaryWriter writer;

                        // A null folder means the folder was not used this session, so no stale
                        // state file may survive for it. DeleteFile on a missing file throws, and
                        // the catch below absorbs that.
                        if (m_FOLDER_local != null)
                        {
                            // FileMode.Create truncates an earlier state file, so old bytes never
                            // trail the new state.
                            using (writer = new BinaryWriter(new IsolatedStorageFileStream(DefaultValues.StateFileName_LocalFolder, System.IO.FileMode.Create, myStore)))
                            {
                                m_FOLDER_local.SaveStates(writer);
                                writer.Close();
                            }
                        }
                        else
                        {
                            myStore.DeleteFile(DefaultValues.StateFileName_LocalFolder);
                        }
                    }
                    catch
                    {
                    }

                    // Save remote folder states
                    //---------------------------
                    try
                    {
                        BinaryWriter writer;

                        if (m_FOLDER_remote != null)
                        {
                            using (writer = new BinaryWriter(new IsolatedStorageFileStream(DefaultValues.StateFileName_RemoteFolder, System.IO.FileMode.Create, myStore)))
                            {
                                m_FOLDER_remote.SaveStates(writer);
                                writer.Close();
                            }
                        }
                        else
                        {
                            myStore.DeleteFile(DefaultValues.StateFileName_RemoteFolder);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }


        /**
         * @brief Loads application states.
         */
        private void UnfreezeFolderStates()
        {
	        // This mirrors FreezeFolderStates. Each folder is restored independently, and its file
	        // is removed after a successful load so the state is applied only once.
	        try
	        {
        		// Open the local settings store
                using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Load local folder states
                    //---------------------------
                    try
                    {
                        if (myStore.FileExists(DefaultValues.StateFileName_LocalFolder) == true)
                        {
                            using (BinaryReader reader = new BinaryReader(new IsolatedStorageFileStream(DefaultValues.StateFileName_LocalFolder, System.IO.FileMode.Open, myStore)))
                            {
                                // Going through the LocalFolder property creates the folder object
                                // if needed before the state is loaded into it.
                                LocalFolder.LoadStates(reader);
                                reader.Close();
                            }
                            // The file is deleted only after LoadStates returns. If loading
                            // throws, the file stays until DeleteAllSavedStates runs at the next
                            // launch or close.
                            myStore.DeleteFile(DefaultValues.StateFileName_LocalFolder);
                        }
                    }
                    catch
                    {
                    }

                    // Load remote folder states
                    //---------------------------
                    try
                    {
                        if (myStore.FileExists(DefaultValues.StateFileName_RemoteFolder) == true)
                        {
                            using (BinaryReader reader = new BinaryReader(new IsolatedStorageFileStream(DefaultValues.StateFileName_RemoteFolder, System.IO.FileMode.Open, myStore)))
                            {
                                RemoteFolder.LoadStates(reader);
                                reader.Close();
                            }
                            myStore.DeleteFile(DefaultValues.StateFileName_RemoteFolder);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }
}
