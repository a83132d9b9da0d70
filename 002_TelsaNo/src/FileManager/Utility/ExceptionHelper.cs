namespace BRIVERIA.Galteno.FileManager.Utility
{
    static class ExceptionHelper
    {
        public enum TYPE
        {
            DL_HTTP_ERROR = 100,
            UL_HTTP_ERROR = 101
        }
    }
}
