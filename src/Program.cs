/*
 * Runs one installer stage per invocation. It scans every argument for the product-identifier
 * flag, builds one InstallerHelper with that value, then compares only the first argument against
 * each stage flag, ignoring case, and calls the matching helper method. With no arguments, nothing
 * runs.
 */
using System;

namespace SMInstallerHelper
{
    class Program
    {
        private static String PreInstall = "-preinstall";
        private static String PostInstall = "-postinstall";
        private static String PostUninstall = "-postuninstall";
        private static String PreUpdate = "-preupdate";
        private static String ACPreInstall = "-acpreinstall";
        private static String ACPostUninstall = "-acpostuninstall";
        private static String ProdGUID = "-prodid";
        private static String Backup = "-backup";

        static void Main(string[] args)
        {
            if (args.Length != 0)
            {
                // Stays empty if the flag is missing or is the last argument, and the helper is
                // still built with it.
                String productGUID = "";
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i].Equals(ProdGUID, StringComparison.OrdinalIgnoreCase))
                    {
                        if (i + 1 < args.Length)
                        {
                            productGUID = args[i + 1];
                        }
                        // Stops at the first flag, so a later "-prodid" is ignored.
                        break;
                    }
                }

                InstallerHelper helper = new InstallerHelper(productGUID);

                // Only args[0] chooses the stage. For example, "-prodid X -preinstall" runs no
                // stage, because args[0] is "-prodid". The flags differ, so at most one branch
                // matches; an unknown first argument calls nothing.
                if (args[0].Equals(PreInstall, StringComparison.OrdinalIgnoreCase))
                {
                    helper.PreInstall();
                }

                if (args[0].Equals(PostInstall, StringComparison.OrdinalIgnoreCase))
                {
                    helper.PostInstall();
                }

                if (args[0].Equals(PostUninstall, StringComparison.OrdinalIgnoreCase))
                {
                    helper.PostUninstall();
                }

                if (args[0].Equals(PreUpdate, StringComparison.OrdinalIgnoreCase))
                {
                    helper.PreUpdate();
                }

                if (args[0].Equals(ACPreInstall, StringComparison.OrdinalIgnoreCase))
                {
                    helper.ACPreInstall();
                }

                if (args[0].Equals(ACPostUninstall, StringComparison.OrdinalIgnoreCase))
                {
                    helper.ACPostUninstall();
                }

                if (args[0].Equals(Backup, StringComparison.OrdinalIgnoreCase))
                {
                    helper.BackupNRestore();
                }
            }
        }
    }
}
