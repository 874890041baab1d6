using System;
using System.ComponentModel;
using System.IO;

namespace NordeRia.Library
{
    /// <summary>
    /// A file kept with a workflow, held as Base64 text.
    /// </summary>
    public class Attachment : INotifyPropertyChanged
    {
        private string _FileName;

        public event PropertyChangedEventHandler PropertyChanged;

        public Attachment()
        {
        }

        /// <summary>
        /// Reads the file at FilePath.
        /// </summary>
        public Attachment(string FilePath)
        {
            _FileName = Path.GetFileName(FilePath);
            FileData = Convert.ToBase64String(File.ReadAllBytes(FilePath));
        }

        /// <summary>
        /// Name of the file with its extension; references to the attachment use it.
        /// </summary>
        public string FileName
        {
            get
            {
                return _FileName;
            }
            set
            {
                _FileName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FileName"));
            }
        }

        /// <summary>
        /// The file's bytes as Base64; null when the attachment holds no data.
        /// </summary>
        public string FileData { get; set; }

        /// <summary>
        /// Writes the file's bytes to FilePath.
        /// </summary>
        public void ByteArrayToFile(string FilePath)
        {
            File.WriteAllBytes(FilePath, Convert.FromBase64String(FileData));
        }
    }
}
