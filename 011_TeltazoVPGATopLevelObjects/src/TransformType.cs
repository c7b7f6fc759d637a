/*
 * Transform kind; None is declared last, so the zero default is Translate.
 */
namespace Teltazo.VPGATopLevelObjects;

using SolidsSharp.Core;
using System;

[PersistedEnum("psiw.vpgatoplevelobjects.transformtype")]
[Serializable]
public enum TransformType {
   Translate,
   Rotate,
   Scale,
   None,
}
