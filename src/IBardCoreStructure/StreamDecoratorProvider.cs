/*
 * Base for wrappers applied to upload and download streams, with an upload size estimate and a
 * one-byte decorator number per implementation.
 */
using System.IO;

namespace IBardCoreStructure.FunctionalSubsystems.Crypt
{
    public abstract class StreamDecoratorProvider
    {
        public abstract Stream DecorateUploadStream(Stream s);

        public abstract long EvaluateUploadStreamSize(Stream s);

        public abstract Stream DecorateDownloadStream(Stream s);

        public abstract byte GetFileDecoratorNumber();
    }
}
