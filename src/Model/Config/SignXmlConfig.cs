/*
 * The single setting that FileHelper stores per certificate as the only line of its config file.
 */
namespace TaldaZo.Model.Config
{
    public class SignXmlConfig
    {
        public string Method { get; set; }
    }
}
