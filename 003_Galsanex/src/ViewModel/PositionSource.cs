/*
 * Names the possible sources a position value can be attributed to.
 */
namespace Galsanex.ViewModel;

public enum PositionSource
{
  Cellular,
  Satellite,
  WiFi,
  IPAddress,
  Unknown,
  Default,
  Obfuscated
}
