/*
 * Keeps the detector's settings in memory and persists them under a per-user registry key, one
 * named value per setting. The constructor first assigns built-in defaults and then calls Load.
 * Load overwrites each field only with a value found in the registry, so any missing key or value
 * keeps its default. Changes made through the properties stay in memory until a caller invokes
 * Save, which writes every setting back.
 */
namespace ShootingStarDetector {

    using System;

    using Microsoft.Win32;

    internal class Options {

        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that both Load and Save use.
        /// </summary>
        private const string BASE_KEY_NAME = @"Software\NorvaTec\ShootingStarDetector";
        private const string SENSITIVITY_NAME = "Sensitivity";
        private const string SRCPATH_NAME = "SrcPath";
        private const string DSTPATH_NAME = "DstPath";
        private const string RECURSIVE_NAME = "Recursive";
        private const string OUTPUT_TO_SRC_FOLDER_NAME = "OutputToSrcFolder";
        private const string RESULT_FILE_PREFIX_NAME = "ResultFilePrefix";

        /// <summary>
        /// Inclusive sensitivity range. The Sensitivity setter enforces it, and MinSensitivity and
        /// MaxSensitivity expose it to callers.
        /// </summary>
        private const int MIN_SENSITIVITY = 1;
        private const int MAX_SENSITIVITY = 10;
        private const int DEFAULT_SENSITIVITY = 1;
        private const bool DEFAULT_RECURSIVE = false;
        private const bool DEFAULT_OUTPUT_TO_SRC_FOLDER = false;
        private const string DEFAULT_RESULT_FILE_PREFIX = "detect_";

        private string srcPath;
        private string dstPath;
        private bool outputToSrcFolder;
        private string resultFilePrefix;
        private bool recursive;
        private int sensitivity;

        public Options() {
            // Defaults go in before Load so that a first run, with no key yet, still ends with
            // usable values.
            recursive = DEFAULT_RECURSIVE;
            sensitivity = DEFAULT_SENSITIVITY;
            srcPath = "";
            dstPath = "";
            outputToSrcFolder = DEFAULT_OUTPUT_TO_SRC_FOLDER;
            resultFilePrefix = DEFAULT_RESULT_FILE_PREFIX;
            Load();
        }

        public void Save() {
            // CreateSubKey opens the key, or creates it on the first save. SetValue stores the int
            // as a DWORD and stores bools and strings as strings, so Recursive set to true is
            // written as "True".
            RegistryKey rkey = Registry.CurrentUser.CreateSubKey(BASE_KEY_NAME);
            if (rkey != null) {
                rkey.SetValue(SENSITIVITY_NAME, sensitivity);
                // A null path is written as an empty string.
                rkey.SetValue(SRCPATH_NAME, srcPath ?? "");
                rkey.SetValue(DSTPATH_NAME, dstPath ?? "");
                rkey.SetValue(RECURSIVE_NAME, recursive);
                rkey.SetValue(OUTPUT_TO_SRC_FOLDER_NAME, outputToSrcFolder);
                rkey.SetValue(RESULT_FILE_PREFIX_NAME, resultFilePrefix);
                rkey.Close();
            }
        }

        private void Load() {
            RegistryKey rkey = Registry.CurrentUser.OpenSubKey(BASE_KEY_NAME);
            if (rkey != null) {
                // Convert.ToInt32 and Convert.ToBoolean read back what Save wrote: the DWORD, and
                // the "True" or "False" strings. Loaded values are assigned straight to the fields
                // and do not pass through the property setters.
                sensitivity = Convert.ToInt32(rkey.GetValue(SENSITIVITY_NAME, DEFAULT_SENSITIVITY));
                srcPath = (string)rkey.GetValue(SRCPATH_NAME, "");
                dstPath = (string)rkey.GetValue(DSTPATH_NAME, "");
                recursive = Convert.ToBoolean(rkey.GetValue(RECURSIVE_NAME, DEFAULT_RECURSIVE));
                outputToSrcFolder = Convert.ToBoolean(rkey.GetValue(OUTPUT_TO_SRC_FOLDER_NAME, DEFAULT_OUTPUT_TO_SRC_FOLDER));
                resultFilePrefix = (string)rkey.GetValue(RESULT_FILE_PREFIX_NAME, DEFAULT_RESULT_FILE_PREFIX);
                rkey.Close();
            }
        }

        public int Sensitivity {
            get { return sensitivity; }
            set {
                // An out-of-range value is ignored without error. Setting 11 or 0 leaves the
                // previous sensitivity unchanged.
                if (value >= MIN_SENSITIVITY && value <= MAX_SENSITIVITY) {
                    sensitivity = value;
                }
            }
        }

        public string SrcPath {
            get { return srcPath; }
            set { srcPath = value; }
        }

        public string DstPath {
            get { return dstPath; }
            set { dstPath = value; }
        }

        public bool Recursive {
            get { return recursive; }
            set { recursive = value; }
        }

        public int MinSensitivity {
            get { return MIN_SENSITIVITY; }
        }

        public int MaxSensitivity {
            get { return MAX_SENSITIVITY; }
        }

        public bool OutputToSrcFolder {
            get { return outputToSrcFolder; }
            set { outputToSrcFolder = value; }
        }

        public string ResultFilePrefix {
            get { return resultFilePrefix; }
            set { resultFilePrefix = value; }
        }

    }

}
