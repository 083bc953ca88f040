namespace RallaLio
{
    // Um arquivo do manifesto de patch: caminho relativo à pasta do jogo, tamanho e SHA-256.
    public class PatchFile
    {
        public string Path;
        public long Size;
        public string Hash;
    }
}
