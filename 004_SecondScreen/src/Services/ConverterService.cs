/*
 * Writes a byte array to disk and returns an absolute Uri for the written file, logging and
 * returning null when writing or Uri creation throws.
 */
using System;
using System.IO;
using Avalonia.Media.Imaging;
using NLog;
using SecondScreen.ViewModels;

namespace SecondScreen.Services
{
    public static class ConverterService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static Uri? ByteArrayToFile(string filename, byte[] data)
        {
            try
            {
                // FileMode.Create overwrites any existing file; filename must be absolute, or the
                // Uri constructor throws after the bytes are written and null is returned.
                using (FileStream stream = new FileStream(filename, FileMode.Create))
                {
                    stream.Write(data, 0, data.Length);
                    return new(filename, UriKind.Absolute);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unable to convert byte array to video");
                return null;
            }
        }
    }
}
