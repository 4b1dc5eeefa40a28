namespace QuaviBex
{
    /// <summary>
    /// A product of the licence service; TripleEncryptedBuffer's binder reads the public key token
    /// of the assembly that holds the licence types from it.
    /// </summary>
    public class stSoftwareProduct
    {
    }
}
