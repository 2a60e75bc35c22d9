using System;

namespace PelreZo.Flux.Models.PelreZoModels
{
    /// <summary>
    /// Holds one processed library file's sizes, status, paths and output name. The string
    /// properties start empty rather than null, while MediaType and MimeType start null.
    /// </summary>
    public class LibraryFileModel
    {
        /// <summary>
        /// Gets or sets the unique identifier
        /// </summary>
        public Guid Uid { get; set; }

        /// <summary>
        /// Gets or sets the original size of the file
        /// </summary>
        public long OriginalSize { get; set; }

        /// <summary>
        /// Gets or sets the final size of the file
        /// </summary>
        public long FinalSize { get; set; }
        /// <summary>
        /// Gets or sets the status of this file in the library
        /// </summary>
        public FileStatus Status { get; set; }

        public string RemotePath { get; set; } = string.Empty;
        
        public string LocalPath { get; set; } = string.Empty;

        public object MediaType { get; set; }

        public object MimeType { get; set; }

        /// <summary>
        /// Gets or sets the output file name
        /// </summary>
        public string OutputFileName { get; set; } = string.Empty;
    }
}
