/*
 * Provides Windows Installer custom actions. DeterminePaths chooses the install folder: it asks
 * the shell's PathIsNetworkPath whether the roaming application-data folder is on the network and,
 * if so, sets INSTALL_PATH to the local application-data folder instead. SetupNotification reads
 * the installer action and Outlook properties from the session, adds the machine name and OS
 * version, and passes them to LifecycleMethods.SendPostData.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Deployment.WindowsInstaller;
using System.Collections.Specialized;
using System.Windows.Forms;

namespace galvaVo
{
    public class CustomActions
    {       
		[DllImport("shlwapi.dll")]
		private static extern bool PathIsNetworkPath(string Path);


		[CustomAction]
		public static ActionResult DeterminePaths(Session session)
		{			 
			session.Log("Begin DeterminePaths");

			string roamingPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			string localPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			session.Log("%appdata% = " + roamingPath);
			session.Log("%localappdata% = " + localPath);
			bool onNetwork = false;
			// If the check throws, the error is logged, onNetwork stays false and the roaming
			// folder is chosen.
			try
			{
				onNetwork = IsOnNetwork(roamingPath);
			}
			catch (Exception ex)
			{
				session.Log("Error while checking path: " + ex.Message);
			}

			// A trailing backslash is added only when missing, e.g. C:\Data becomes C:\Data\ while
			// C:\Data\ is kept as is.
			if(onNetwork)
				session["INSTALL_PATH"] = localPath.EndsWith("\\") ? localPath : localPath + "\\";
			else
				session["INSTALL_PATH"] = roamingPath.EndsWith("\\") ? roamingPath : roamingPath + "\\";

			return ActionResult.Success;
		}


        [CustomAction]
        public static ActionResult SetupNotification(Session session)
        {
            // The action name is lowercased before posting, e.g. INSTALL becomes install.
            string action = session["ACTION"].ToLower();
            string os = Environment.OSVersion.VersionString;
            string computerName = Environment.MachineName;

            string outlookVersion = session["OUTLOOK_VERSION"];

            // The first non-blank of the four bitness properties wins, checked in the order 14,
            // 15, 14_64, 15_64; if all are blank, "unknown" is sent.
            string outlookBitness = "unknown";
            if (!string.IsNullOrWhiteSpace(session["OUTLOOK_BITNESS_14"]))
            {
                outlookBitness = session["OUTLOOK_BITNESS_14"];
            }
            else if(!string.IsNullOrWhiteSpace(session["OUTLOOK_BITNESS_15"]))
            {
                outlookBitness = session["OUTLOOK_BITNESS_15"];
            }
            else if (!string.IsNullOrWhiteSpace(session["OUTLOOK_BITNESS_14_64"]))
            {
                outlookBitness = session["OUTLOOK_BITNESS_14_64"];
            }
            else if (!string.IsNullOrWhiteSpace(session["OUTLOOK_BITNESS_15_64"]))
            {
                outlookBitness = session["OUTLOOK_BITNESS_15_64"];
            }


            // The form fields posted are hostName, action, osVersion, outlookVersion and
            // outlookBitness.
            NameValueCollection post = new NameValueCollection();
            post.Add("hostName", computerName);
            post.Add("action", action);
            post.Add("osVersion", os);
            post.Add("outlookVersion", outlookVersion);
            post.Add("outlookBitness", outlookBitness);
            LifecycleMethods.SendPostData(post);
            return ActionResult.Success;
        }

		/// <summary>
		/// Uri converts the path, and its LocalPath is the Windows form handed to
		/// PathIsNetworkPath; a path Uri rejects throws here, and DeterminePaths catches it.
		/// </summary>
		private static bool IsOnNetwork(string path)
		{
			Uri target = new Uri(path);
			return PathIsNetworkPath(target.LocalPath);
		}
    }
}
