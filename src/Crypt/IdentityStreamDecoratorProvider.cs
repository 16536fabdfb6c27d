/*
 * A pass-through stream decorator: uploads and downloads use the given stream unchanged, the
 * upload size is just its length, and its decorator number is zero.
 */
using System.IO;
using IBardCoreStructure.FunctionalSubsystems.Crypt;

namespace MiddleLayerSubsystems.Crypt
{
    public class IdentityStreamDecoratorProvider : StreamDecoratorProvider
    {
        public override Stream DecorateUploadStream(Stream s)
        {
            return s;
        }

        public override long EvaluateUploadStreamSize(Stream s)
        {
            return s.Length;
        }

        public override Stream DecorateDownloadStream(Stream s)
        {
            return s;
        }

        public override byte GetFileDecoratorNumber()
        {
            return 0x00;
        }
    }
}
