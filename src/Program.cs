/*
 * Renumbers route ids in ".car" text files. Main picks either one file or every .car file in a
 * folder, and then handles each file in two passes. GetRoutesNewIds reads the route definition
 * lines (lines starting with '@') and maps each old id to a hex index in the order the routes are
 * declared. ProcessCarFile then writes a rewritten copy to a temp file, replacing ids in both
 * usage and definition lines and registering ids that are used but never defined. CreateBkpFile
 * saves the original under a backup name that does not overwrite earlier backups, and then the
 * temp file replaces the original.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CarRouteIdRenumberer
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                string targetFolder = string.Empty;
                string targetFile = string.Empty;
                // Each existing directory or file argument overwrites the previous one, so the
                // last of each kind wins.
                foreach (string arg in args)
                {
                    if (Directory.Exists(arg))
                        targetFolder = arg;
                    else if (File.Exists(arg))
                        targetFile = arg;
                }
                if (string.IsNullOrWhiteSpace(targetFolder))
                    targetFolder = Directory.GetCurrentDirectory();

                List<string> carFilesList;
                // A file argument means only that file is processed; without one, the folder's
                // top-level .car files are processed.
                if (string.IsNullOrWhiteSpace(targetFile))
                    carFilesList = new List<string>(Directory.GetFiles(targetFolder, "*.car"));
                else
                    carFilesList = new List<string>(new string[] { targetFile });

                foreach (string file in carFilesList)
                {
                    Console.WriteLine("Getting Ids " + file);
                    // The map is built fresh for each file, so ids from one file never affect
                    // another.
                    var idLinkDictionary = GetRoutesNewIds(file);

                    Console.WriteLine("Processing file " + file);
                    ProcessCarFile(file, idLinkDictionary);
                }
            }
            catch (Exception ex)
            {
                // The catch sits outside the loop, so one failing file stops all the files after
                // it.
                Console.WriteLine(ex);
            }
            Console.WriteLine("Finished");
            Console.ReadKey();
        }

        /// <summary>
        /// Returns a dictionary mapping the old route ids into the new ones.
        /// The new ids will be assigned by the order the routes was declared.
        /// For example, the first route definition will have the id 0 or "A0" if the file was migrated by CPC.
        /// </summary>
        public static Dictionary<string, string> GetRoutesNewIds(string filePath)
        {
            var resultDic = new Dictionary<string, string>();
            using (StreamReader file = File.OpenText(filePath))
            {
                int lineCount = 0;
                string line;
                bool fileHasCpc = false;
                int routeIndex = 0;
                while ((line = file.ReadLine()) != null)
                {
                    // The first line is a header and is never read as a route; any leading
                    // character other than '0' marks the file as CPC.
                    if (lineCount == 0)
                    {
                        fileHasCpc = line.Length > 0 && line[0] != '0';
                    }
                    else if (line.Length > 0 && line[0] == '@')
                    {
                        string[] lineFields = line.Split('|');
                        if (lineFields.Length > 0 && lineFields[0].Length > 1)
                        {
                            var currentRouteId = lineFields[0].Substring(1);
                            // For example, in a CPC file the third definition "@A7|..." maps "A7"
                            // to "A2"; in a non-CPC file "7" maps to "2".
                            var cpcPrefix = (fileHasCpc && lineFields[0].Length > 1) ? lineFields[0][1].ToString() : string.Empty;
                            // Add throws on a duplicate route id, which aborts the run through
                            // Main's catch.
                            resultDic.Add(currentRouteId, cpcPrefix + routeIndex.ToString("X"));
                            routeIndex++;
                        }
                    }
                    lineCount++;
                }
            }
            return resultDic;
        }

        /// <summary>
        /// Edit the file replacing the route ids of the route definitions and the route usages using the routesIds dictionary.
        /// </summary>
        public static void ProcessCarFile(string filePath, Dictionary<string, string> routesIds)
        {
            // The output is built in a new temp file so the original stays untouched until it is
            // fully processed.
            string tempFile = Path.GetTempFileName();
            using (StreamReader file = File.OpenText(filePath))
            using (StreamWriter tempFileStream = new StreamWriter(tempFile))
            {
                int lineCount = 0;
                bool fileHasCpc = false;
                string line;
                // The read happens before the count test, so when the loop exits, line already
                // holds the third line, ready for the usage section.
                while ((line = file.ReadLine()) != null && lineCount < 2)
                {
                    if (lineCount == 0)
                    {
                        fileHasCpc = line.Length > 0 && line[0] != '0';
                    }
                    tempFileStream.WriteLine(line);
                    lineCount++;
                }

                // Usage lines run from the third line up to the first line starting with '@';
                // lines with fewer than three fields are not written.
                if (line != null && !(line.Length > 0 && line[0] == '@'))
                {
                    do
                    {
                        string[] lineFields = line.Split('|');
                        if (lineFields.Length > 2)
                        {
                            if (!routesIds.ContainsKey(lineFields[1]))
                            {
                                // Using the count as the new id puts undefined routes right after
                                // the defined ones. Field 1 holds the bare id, with no '@' before
                                // it, so the prefix is its first character.
                                var newRouteId = routesIds.Count.ToString("X");
                                // A number after the defined count marks a route that is used but
                                // not defined.
                                var cpcPrefix = (fileHasCpc && lineFields[1].Length > 0) ? lineFields[1][0].ToString() : string.Empty;
                                routesIds.Add(lineFields[1], cpcPrefix + newRouteId);
                                Console.ForegroundColor = ConsoleColor.Yellow;
                                Console.WriteLine("Warning: The routeId " + lineFields[1] + " doesn't exist in the routes definitions. Registered as " + cpcPrefix + newRouteId);
                                Console.ResetColor();
                            }
                            // Only field 1 changes; the other fields are joined back with '|'
                            // unchanged.
                            lineFields[1] = routesIds[lineFields[1]];
                            tempFileStream.WriteLine(string.Join("|", lineFields));
                        }
                    }
                    while ((line = file.ReadLine()) != null && !(line.Length > 0 && line[0] == '@'));
                }

                // Definition lines follow the usage section, and processing stops at the first
                // line that does not start with '@'.
                if (line != null)
                {
                    do
                    {
                        // Splitting into at most two parts keeps the rest of the line intact even
                        // if it contains more '|' characters.
                        string[] lineFields = line.Split(new char[] { '|' }, 2);
                        if (lineFields.Length > 1 && lineFields[0].Length > 1)
                        {
                            string currentRouteId = lineFields[0].Substring(1);
                            tempFileStream.WriteLine("@" + routesIds[currentRouteId] + "|" + lineFields[1]);
                        }
                    }
                    while ((line = file.ReadLine()) != null && line.Length > 0 && line[0] == '@');
                }
            }
            // The backup is taken after both streams close, so the temp file is complete before
            // the original is deleted.
            CreateBkpFile(filePath);
            File.Delete(filePath);
            File.Move(tempFile, filePath);
        }

        public static void CreateBkpFile(string filePath)
        {
            var pathWithoutExtension = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath));
            var extension = Path.GetExtension(filePath);
            // The first backup is "name.car.bkp"; later ones become "name (1).car.bkp", "name
            // (2).car.bkp", and so on, trying counters until a free name turns up.
            if (!File.Exists(filePath + ".bkp"))
            {
                File.Copy(filePath, filePath + ".bkp");
            }
            else
            {
                int i = 1;
                string newFile;
                do
                {
                    newFile = pathWithoutExtension + string.Format(" ({0}){1}.bkp", i, extension);
                    i++;
                } while (File.Exists(newFile));
                File.Copy(filePath, newFile);
            }
        }
    }
}
