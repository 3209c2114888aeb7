/*
 * Pairs a caller-supplied value of any type with its own byte buffer of BUFFER_SIZE (1024) bytes,
 * allocated once in the constructor and never replaced.
 */
namespace Veldelor.RtuTerminal.Comm {
    public class BufferStateObject<T> {
        public BufferStateObject(T information) {
            this.Buffer = new byte[BUFFER_SIZE];
            this.Information = information;
        }
        
        public T Information { get; set; }

        public byte[] Buffer { get { return this.mBuffer; } 
            private set { this.mBuffer = value; } 
        }

        public const int BUFFER_SIZE = 1024;
        private byte[] mBuffer;
    }
}
