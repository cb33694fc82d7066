using NAudio.Wave;

namespace UNOSvc
{
    /// <summary>
    /// 元のストリームを終わりまで読むと先頭に戻り、止められるまで繰り返し再生する。
    /// </summary>
    internal class LoopStream : WaveStream
    {
        private readonly WaveStream _sourceStream;

        public LoopStream(WaveStream sourceStream)
        {
            _sourceStream = sourceStream;
        }

        public override WaveFormat WaveFormat
        {
            get { return _sourceStream.WaveFormat; }
        }

        public override long Length
        {
            get { return _sourceStream.Length; }
        }

        public override long Position
        {
            get { return _sourceStream.Position; }
            set { _sourceStream.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var total = 0;
            while (total < count)
            {
                var read = _sourceStream.Read(buffer, offset + total, count - total);
                if (read == 0)
                {
                    // 空のストリームでは無限に回らない
                    if (_sourceStream.Position == 0)
                        break;
                    _sourceStream.Position = 0;
                }
                total += read;
            }
            return total;
        }
    }
}
