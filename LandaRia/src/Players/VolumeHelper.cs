/*
 * Declares an empty internal class with no members.
 */
using NUtility;

namespace LandaRia.Players
{
  class VolumeHelper
  { 
  }
}
