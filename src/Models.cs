/*
 * Immutable records that describe one piece of generated code: its methods with request and
 * response types, constructor parameters, override templates and an optional diagnostic, all
 * gathered into GenerationModel. The collections use EquatableArray, so two models built from the
 * same input compare and hash equal by content rather than by reference.
 */
using Microsoft.CodeAnalysis;

namespace BuildingBlocks.Grpcs.Tools
{
    internal sealed record MethodModel(string Name, string RequestType, string ResponseType, string ResponseDataPropType);
    internal sealed record CtorParamModel(string TypeDisplay, string FieldName);
    internal sealed record ImpOverrideModel(string RpcMethod, string Template);

    /// <summary>
    /// Argument is nullable, so a diagnostic can be reported without a message argument.
    /// </summary>
    internal sealed record DiagnosticInfo(DiagnosticDescriptor Descriptor, string? Argument);

    internal sealed record GenerationModel(
        string Namespace, string ClassName, string ClassModifiers,
        string BaseTypeDisplay, string BaseTypeNamespace, string BaseTypeSimpleName, string BaseTypeModifiers,
        string? ContainingTypeName, string? ContainingTypeModifiers,
        bool EnableBasePartial,
        EquatableArray<MethodModel> Methods,
        EquatableArray<CtorParamModel> CtorParams,
        EquatableArray<ImpOverrideModel> ImpOverrides,
        DiagnosticInfo? Diagnostic = null)
    {
        /// <summary>
        /// Declared outside the primary constructor, so it is set with an initializer, is not
        /// deconstructed and takes no part in the hash below.
        /// </summary>
        public Location? Location { get; init; }

        /// <summary>
        /// Seeds with 17 and folds in each positional member times 31, for example 17*31 plus the
        /// Namespace hash; null members add 0.
        /// </summary>
        public override int GetHashCode()
        {
            // Lets the running product wrap on overflow instead of throwing under a checked build.
            unchecked
            {
                var hash = 17;
                hash = hash * 31 + Namespace.GetHashCode();
                hash = hash * 31 + ClassName.GetHashCode();
                hash = hash * 31 + ClassModifiers.GetHashCode();
                hash = hash * 31 + BaseTypeDisplay.GetHashCode();
                hash = hash * 31 + BaseTypeNamespace.GetHashCode();
                hash = hash * 31 + BaseTypeSimpleName.GetHashCode();
                hash = hash * 31 + BaseTypeModifiers.GetHashCode();
                hash = hash * 31 + (ContainingTypeName?.GetHashCode() ?? 0);
                hash = hash * 31 + (ContainingTypeModifiers?.GetHashCode() ?? 0);
                hash = hash * 31 + EnableBasePartial.GetHashCode();
                hash = hash * 31 + Methods.GetHashCode();
                hash = hash * 31 + CtorParams.GetHashCode();
                hash = hash * 31 + ImpOverrides.GetHashCode();
                hash = hash * 31 + (Diagnostic?.GetHashCode() ?? 0);
                return hash;
            }
        }
    }
}
