// Stand-in for SOLLETROClient, the client of the maker's gather service, which can't be reached
// here. It has the members SOLLETROQueueing calls; none of them reaches the service, so each
// reports that nothing was done (false).
using System.Drawing;
using System.Threading.Tasks;

namespace DNAParse
{
    public class SOLLETROClient
    {
        public bool PressAM(string user, string password, string jsFilesDir) => false;
        public bool PressADNA(string user, string password, string jsFilesDir) => false;
        public Task<bool> MoveToAsync(Bitmap image, int x, int y) => Task.FromResult(false);
        public bool PressADelete(string user, string password, string jsFilesDir) => false;
        public bool PressEmailAM(string user, string password, string email) => false;

        public bool PressMM(string user, string password, string jsFilesDir) => false;
        public bool PressMDNA(string user, string password, string jsFilesDir) => false;
        public Task<bool> MoveToMAsync(Bitmap image, int x, int y) => Task.FromResult(false);
        public bool PressMDelete(string user, string password, string jsFilesDir) => false;
        public bool PressEmailMM(string user, string password, string email) => false;

        public bool PressTM(string user, string password, string jsFilesDir) => false;
        public bool PressTDNA(string user, string password, string jsFilesDir) => false;
        public Task<bool> MoveToTAsync(Bitmap image, int x, int y) => Task.FromResult(false);
        public bool PressTDelete(string user, string password, string jsFilesDir) => false;
        public bool PressEmailTM(string user, string password, string email) => false;

        public bool PressFM(string user, string password, string jsFilesDir) => false;
        public bool PressFDNA(string user, string password, string jsFilesDir) => false;
        public Task<bool> MoveToFAsync(Bitmap image, int x, int y) => Task.FromResult(false);
        public bool PressFDelete(string user, string password, string jsFilesDir) => false;
        public bool PressEmailFM(string user, string password, string email) => false;

        public bool PressGM(string user, string password, string jsFilesDir) => false;
        public bool PressGDNA(string user, string password, string jsFilesDir) => false;
        public Task<bool> MoveToGAsync(Bitmap image, int x, int y) => Task.FromResult(false);
        public bool PressGDelete(string user, string password, string jsFilesDir) => false;
        public bool PressEmailGM(string user, string password, string email) => false;
    }
}
