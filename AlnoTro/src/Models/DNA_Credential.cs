namespace AlnoTro.Models;

/// <summary>
/// One saved sign-in for a DNA vendor, kept in <see cref="AppSettings.Credentials"/>.
/// Company names the vendor ("FTDNA", "Ancestry", ...); Name is an optional label such as the
/// kit name.
/// </summary>
public class DNA_Credential
{
    public string Company { get; set; }
    public string Name { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
}
