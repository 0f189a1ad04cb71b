/*
 * Unpacks a downloaded chapter zip from isolated storage into a folder per manga and chapter, and
 * lists folders and files recursively. WorkWithZipFile splits the request tag into chapter id,
 * manga folder and chapter folder, and creates Shared/Download/{manga}/{chapter} with a Resource
 * subfolder. It then opens the zip saved under shared/transfers/{tag} and writes each entry that
 * IsRelativeEntryName accepts: .htm entries go under the chapter folder, and .jpg and .png entries
 * are flattened into Resource. FindingExistingFilesAndDirectories walks storage folders, and
 * GetAllFiles is built on the recursive GetAllDirectories.
 */
using System;
using System.IO.IsolatedStorage;
using System.IO;
using System.Collections.Generic;
using System.Windows;

namespace MangaForYou.Class
{
    public class ISHelper
    {
        /// <summary>
        /// Giai nen File va loc cac hinh anh vao thu muc Resource
        /// </summary>
        /// <param name="requestTag"></param>
        public static void WorkWithZipFile(string requestTag)
        {
            // An error outside a single entry, such as a malformed tag, a missing zip or a failed
            // folder creation, ends the whole extraction and is shown in the message box at the
            // bottom.
            try
            {
                using (IsolatedStorageFile storeFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    string extension = "";
                    string resourceFileName = "";

                    string[] tags = requestTag.Split('@');
                    int chapterId = Int32.Parse(tags[0]);
                    string mangaFolderName = tags[1];
                    // Everything before the last dot is kept, so "chap12.v2.zip" gives
                    // "chap12.v2". A part with no dot makes LastIndexOf return -1, and Substring
                    // then throws.
                    string chapterFolderName = tags[2].Substring(0, tags[2].LastIndexOf("."));
                  
                    //Kiem tra da co thu muc chua
                    if (!storeFile.DirectoryExists("Shared/Download/" + mangaFolderName))
                    {
                        storeFile.CreateDirectory("Shared/Download/" + mangaFolderName);
                    }

                    string destPath = string.Format("Shared/Download/{0}/{1}", mangaFolderName, chapterFolderName);
                    // Resource is created only together with a new chapter folder. If the chapter
                    // folder already exists, both calls are skipped.
                    if (!storeFile.DirectoryExists(destPath))
                    {
                        storeFile.CreateDirectory(destPath);
                        storeFile.CreateDirectory(string.Format("{0}/Resource", destPath));
                    }

                    string sourcePath = string.Format("shared/transfers/{0}", requestTag);
                    //Bat dau giai nen
                    IsolatedStorageFileStream zipFileStream = new IsolatedStorageFileStream(sourcePath, FileMode.Open, storeFile);
                    SharpGIS.UnZipper unzip = new SharpGIS.UnZipper(zipFileStream);
                    // Each entry is handled inside its own try, so an entry that fails does not
                    // stop the rest.
                    foreach (string fileName in unzip.FileNamesInZip)
                    {
                        try
                        {
                            if (!IsRelativeEntryName(fileName))
                            {
                                continue;
                            }

                            // The extension is the text after the last dot, so "pages/001.jpg"
                            // gives "jpg". A name with no dot yields the whole name, which matches
                            // no case below. The comparisons are case-sensitive, so "001.JPG" is
                            // skipped.
                            extension = fileName.Substring(fileName.LastIndexOf(".") + 1);

                            Stream fileStream = unzip.GetFileStream(fileName);
                            if (extension == "htm")
                            {
                                #region write html file
                                try
                                {
                                    //Luu file HTML vao thu muc tren Isolation Storage
                                    StreamReader sr = new StreamReader(fileStream);
                                    string contents = sr.ReadToEnd();
                                    string newFileName = string.Format("{0}/{1}", destPath, fileName);
                                    // CreateNew throws if the file already exists, and the catch
                                    // below then leaves the earlier copy in place.
                                    StreamWriter writer = new StreamWriter(new IsolatedStorageFileStream(newFileName, FileMode.CreateNew, storeFile));
                                    writer.Write(contents);

                                    writer.Close();
                                }
                                catch (Exception ex)
                                {
                                }
                                #endregion
                                
                            }
                            else if (extension == "jpg" || extension == "png")
                            {
                                #region write image file
                                try
                                {
                                    //Luu file vao thu muc tren Isolation Storage
                                    resourceFileName = fileName.Substring(fileName.LastIndexOf("/") + 1);
                                    IsolatedStorageFileStream imageFileStream = storeFile.CreateFile(string.Format("{0}/Resource/{1}", destPath, resourceFileName));
                                    // The whole entry is held in memory at once. An entry too
                                    // large for that raises the OutOfMemoryException reported
                                    // below.
                                    byte[] fileData = new byte[fileStream.Length];
                                    // Read may return fewer bytes than asked, so it is called
                                    // until the entry ends.
                                    int offset = 0;
                                    int bytesRead;
                                    while (offset < fileData.Length && (bytesRead = fileStream.Read(fileData, offset, fileData.Length - offset)) > 0)
                                    {
                                        offset += bytesRead;
                                    }
                                    imageFileStream.Write(fileData, 0, fileData.Length);
                                    imageFileStream.Flush();
                                    imageFileStream.Close();
                                }
                                catch (OutOfMemoryException ex)
                                {
                                    MessageBox.Show("There is not enough memory to unzip file. Delete chapter and download again.");
                                }
                                catch (Exception ex)
                                {
                                }
                                #endregion
                            }
                        }
                        catch (Exception)
                        { }
                    }

                    //Dispose
                    zipFileStream.Dispose();
                    storeFile.Dispose();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Returns false for a name that is empty, starts with a slash or backslash, contains a
        /// colon, or has a ".." segment between separators. For example, "pages/001.jpg" passes and
        /// "pages/../x.jpg" fails. "a..b.jpg" passes because its only segment is not exactly "..".
        /// </summary>
        private static bool IsRelativeEntryName(string entryName)
        {
            if (string.IsNullOrEmpty(entryName) || entryName.StartsWith("/") || entryName.StartsWith("\\") || entryName.Contains(":"))
            {
                return false;
            }
            foreach (string part in entryName.Split('/', '\\'))
            {
                if (part == "..")
                {
                    return false;
                }
            }
            return true;
        }

    }
}

/// <summary>
/// Static helpers that list isolated storage folders and files below a search pattern, giving names
/// relative to the pattern's folder rather than full paths.
/// </summary>
public class FindingExistingFilesAndDirectories
{
    public FindingExistingFilesAndDirectories()
    {
    }

    public static List<string> GetAllDirectories(string pattern, IsolatedStorageFile storeFile)
    {
        string dir = Path.GetDirectoryName(pattern);

        if (dir != "")
            dir += "/";

        List<string> dirs = new List<string>(storeFile.GetDirectoryNames(pattern));

        // i and c are both moved past the names inserted after dirs[i], because the recursive call
        // has already walked those folders.
        for (int i = 0, c = dirs.Count; i < c; i++)
        {
            string currentDir = dirs[i] + "/";

            List<string> newdirs = GetAllDirectories(dir + currentDir + "*", storeFile);

            for (int j = 0; j < newdirs.Count; j++)
                newdirs[j] = currentDir + newdirs[j];

            dirs.InsertRange(i + 1, newdirs);

            i += newdirs.Count;
            c += newdirs.Count;
        }

        return dirs;
    }

    /// <summary>
    /// Returns the files matching the pattern's filter in its folder and in every folder below it,
    /// as relative names such as "x.jpg" and "A/B/y.jpg".
    /// </summary>
    public static List<string> GetAllFiles(string pattern, IsolatedStorageFile storeFile)
    {
        string filter = Path.GetFileName(pattern);
        // Every subfolder is searched, whatever the file filter, and the names GetAllDirectories
        // gives are under the pattern's folder.
        string folder = Path.GetDirectoryName(pattern);

        if (folder != "")
            folder += "/";

        List<string> files = new List<string>(storeFile.GetFileNames(pattern));

        List<string> directories = GetAllDirectories(folder + "*", storeFile);

        foreach (string dir in directories)
            foreach (string file in storeFile.GetFileNames(folder + dir + "/" + filter))
                files.Add(dir + "/" + file);

        return files;
    }

}
