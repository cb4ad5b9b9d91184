/*
 * Enumerations choosing the ADV target environment and token client-authentication style.
 */
namespace Zenvitor.PosFarmacia.Adv;

public enum AdvEnvironment
{
    Test,
    Production
}

public enum AdvTokenAuthenticationMethod
{
    ClientSecretBasic,
    ClientSecretPost
}
