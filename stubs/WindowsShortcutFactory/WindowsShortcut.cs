// Stand-in for WindowsShortcutFactory, which is not served here: writes a shell link in the open MS-SHLLINK format, without COM.
using System;
using System.IO;
using System.Text;

namespace WindowsShortcutFactory
{
    public sealed class WindowsShortcut : IDisposable
    {
        private const int HeaderSize = 0x4C;
        private const int HasLinkInfo = 0x2;
        private const int HasName = 0x4;
        private const int IsUnicode = 0x80;
        private const int FileAttributeNormal = 0x80;
        private const int ShowNormal = 1;
        private const int LinkInfoHeaderSize = 0x1C;
        private const int VolumeIdAndLocalBasePath = 0x1;
        private const int VolumeIdSize = 0x11;
        private const int DriveFixed = 3;
        private const int VolumeLabelOffset = 0x10;
        private static readonly Guid linkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        public string Path { get; set; }
        public string Description { get; set; }

        public void Save(string fileName)
        {
            var localBasePath = Encoding.ASCII.GetBytes(this.Path + "\0");
            int localBasePathOffset = LinkInfoHeaderSize + VolumeIdSize;
            int commonPathSuffixOffset = localBasePathOffset + localBasePath.Length;

            using (var writer = new BinaryWriter(File.Create(fileName)))
            {
                writer.Write(HeaderSize);
                writer.Write(linkClsid.ToByteArray());
                writer.Write(HasLinkInfo | HasName | IsUnicode);
                writer.Write(FileAttributeNormal);
                writer.Write(new byte[32]);
                writer.Write(ShowNormal);
                writer.Write(new byte[12]);

                writer.Write(commonPathSuffixOffset + 1);
                writer.Write(LinkInfoHeaderSize);
                writer.Write(VolumeIdAndLocalBasePath);
                writer.Write(LinkInfoHeaderSize);
                writer.Write(localBasePathOffset);
                writer.Write(0);
                writer.Write(commonPathSuffixOffset);
                writer.Write(VolumeIdSize);
                writer.Write(DriveFixed);
                writer.Write(0);
                writer.Write(VolumeLabelOffset);
                writer.Write((byte)0);
                writer.Write(localBasePath);
                writer.Write((byte)0);

                writer.Write((ushort)this.Description.Length);
                writer.Write(Encoding.Unicode.GetBytes(this.Description));
                writer.Write(0);
            }
        }

        /// <summary>
        /// This stub's Dispose is empty because it holds no COM shell-link object, unlike the
        /// library, whose Dispose releases that object.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
