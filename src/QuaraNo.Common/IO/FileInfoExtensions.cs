/*
 * Reads a whole file into memory and returns it as Base64.
 */
namespace QuaraNo.Common.IO;

public static class FileInfoExtensions
{
  public static string ReadAllBase64(this FileInfo file)
  {
    return System.Convert.ToBase64String(File.ReadAllBytes(file.FullName));
  }
}
