/*
 * Serializable job action choice with fixed numeric values from zero to two.
 */
using System;

namespace TORTEVIO {
  [Serializable]
  public enum JobAction {
    NONE = 0
    , DO_MISS_FAIL = 1
    , IGNORE_MISS_FAIL = 2
  }
}
