using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using CyvaVan.Data.Localization;
using UnityEngine;
using UnityEngine.Bindings;
using Cysharp.Text;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

namespace Scripts
{
    /// <summary>
    /// Editor and development check that serialized references are assigned, driven by compiler
    /// nullable metadata.
    /// </summary>
    public static class ReferenceVerification
    {
        /// <summary>
        /// Attributes are matched by full name because the compiler emits these types into each
        /// assembly rather than referencing shared ones.
        /// </summary>
        private const string NullableAttributeFullName =
            "System.Runtime.CompilerServices.NullableAttribute";

        private const string NullableContextAttributeFullName =
            "System.Runtime.CompilerServices.NullableContextAttribute";

        /// <summary>
        /// Validators per declared type, built once; ClearCache resets them when field layouts
        /// change in the editor.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, FieldValidator[]>
            ValidationCache = new();

        // Cache for NullableContext attributes applied to classes.
        private static readonly ConcurrentDictionary<Type, byte?>
            NullableContextCache = new();

        /// <summary>
        /// A lightweight struct combining a FieldInfo with its nullability metadata.
        /// </summary>
        private readonly struct FieldValidator
        {
            public readonly FieldInfo Field;

            /// <summary>
            /// A tuple of booleans taken from the nullable annotation flags:
            /// - IsNullable: true if the field is nullable (so it can be null without error).
            /// - AreElementsNullable: the second flag; true if a collection’s elements are nullable.
            /// - AreDictionaryValuesNullable: the flag after the key's; for a dictionary it governs the values.
            /// </summary>
            public readonly (bool IsNullable, bool AreElementsNullable, bool AreDictionaryValuesNullable) Nullability;

            public FieldValidator(FieldInfo field,
                (bool IsNullable, bool AreElementsNullable, bool AreDictionaryValuesNullable) nullability)
            {
                Field = field;
                Nullability = nullability;
            }
        }

        /// <summary>
        /// Compiled out entirely outside the editor, along with its call sites.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        public static void ClearCache()
        {
            ValidationCache.Clear();
            NullableContextCache.Clear();
        }

        /// <summary>
        /// Checks that the given object is not null (or destroyed, if it’s a Unity object).
        /// Throws an ArgumentNullException if the check fails.
        /// </summary>
        /// <typeparam name="T">Type of the object.</typeparam>
        /// <param name="obj">Object to check.</param>
        /// <returns>The original object if valid.</returns>
        public static T NullCheck<T>(T obj)
        {
            // Unity's overloaded equality makes destroyed objects compare equal to null, which a
            // plain null check would miss.
            if (obj is Object unityObj && unityObj == null)
            {
                throw new ArgumentNullException(nameof(obj), "The UnityEngine.Object is destroyed or not assigned.");
            }
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj), "The object is null.");
            }
            return obj;
        }
        
        
        /// <summary>
        /// Scans the object for fields that are expected to be assigned but are not (using cached validators).
        /// It logs all invalid or unassigned fields at once and, if any issues are found, breaks execution and
        /// throws an exception.
        /// </summary>
        /// <typeparam name="T">The type of object to check. (Usually a class derived from UnityEngine.Object or MonoBehaviour.)</typeparam>
        /// <param name="obj">The object instance to be checked.</param>
        /// <param name="includeInherited">
        /// If true, also checks fields from base classes. (Default is false.)
        /// </param>
        /// <remarks>
        /// All exception is thrown after all issues are logged.
        /// </remarks>
        [Conditional("UNITY_EDITOR")]
        [Conditional("DEVELOPMENT_BUILD")]
        public static void VerifyReferences<T>(this T obj, bool includeInherited = false)
            where T : class // Note: This generic constraint restricts valid T's to be reference types.
        {
            // The static type T is scanned, not the runtime type, so fields of a derived class are
            // checked only when T is that class.
            var targetType = typeof(T);
            bool success = true;

            // The finally block throws even after the early return, so a destroyed target also
            // halts play.
            try
            {
                if (obj is Object unityObj && unityObj == null)
                {
                    LogReferenceError(obj, $"{obj.GetType().Name} is destroyed or not assigned.");
                    success = false;
                    return;
                }

                // ✅ 포함된 부모 클래스도 탐색
                if (!includeInherited)
                {
                    if (!CheckFieldsDeclaredOnType(obj, targetType))
                        success = false;
                    return;
                }

                // Walks up to, but not including, object, so Unity base classes are scanned as
                // well.
                for (var t = targetType; t != null && t != typeof(object); t = t.BaseType)
                {
                    if (!CheckFieldsDeclaredOnType(obj, t))
                        success = false;
                }
            }
            finally
            {
                if (!success)
                {
                    // Pauses the editor before throwing so the logged state can still be
                    // inspected.
                    Debug.Break();
                    throw new Exception(
                        "Reference verification failed on " + obj.GetType().Name + ". See the log for details.");
                }
            }
        }

        /// <summary>
        /// Checks only the fields declared directly on the specified type (accessible from T).
        /// </summary>
        private static bool CheckFieldsDeclaredOnType(object obj, Type type)
        {
            var validators = GetValidatorsForType(type);
            // A type with no checkable reference fields passes without reading any values.
            if (validators.Length == 0) return true;
            bool allValid = true;
            foreach (var validator in validators)
            {
                var field = validator.Field;
                var nullability = validator.Nullability;
                var value = field.GetValue(obj);
                if (!ValidateReferenceField(obj, field, value, nullability))
                {
                    allValid = false;
                }
            }

            return allValid;
        }

        /// <summary>
        /// Retrieves (or computes and caches) the validators for all instance fields that could be "unassigned" for the given type.
        /// </summary>
        private static FieldValidator[] GetValidatorsForType(Type type)
        {
            return ValidationCache.GetOrAdd(type, t =>
            {
                // Get all non-public and public instance fields.
                const BindingFlags flags =
                    BindingFlags.Instance
                    | BindingFlags.Public
                    | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly;

                // DeclaredOnly keeps each level of the hierarchy walk from checking inherited
                // fields twice.
                var fields = t.GetFields(flags);
                var validators = new List<FieldValidator>(fields.Length);
                foreach (var field in fields)
                {
                    // Skip value-type fields since our concern is unassigned references.
                    if (field.FieldType.IsValueType)
                        continue;

                    // Determine if the field is marked nullable.
                    var nullability = GetNullability(field);
                    
                    // Skip optional types.
                    if (nullability.IsNullable)
                        continue;

                    validators.Add(new FieldValidator(field, nullability));
                }

                return validators.ToArray();
            });
        }

        /// <summary>
        /// Validates a single field’s value.
        /// - If the value is null and the field is nullable, no error is logged.
        /// - If the value is invalid:
        ///     * For Unity objects, if the value is null or destroyed (when not nullable).
        ///     * For collections (and dictionaries), iterates over elements/values to check for null (when not allowed).
        /// Logs an error message if an invalid state is encountered.
        /// </summary>
        private static bool ValidateReferenceField(object obj, FieldInfo field, object value,
            (bool IsNullable, bool AreElementsNullable, bool AreDictionaryValuesNullable) nullability)
        {
            var (isFieldNullable, areElementsNullable, areDictionaryValuesNullable) = nullability;

            switch (value)
            {
                // Case 1: value is null.
                case null:
                    if (isFieldNullable)
                        return true;
                    LogReferenceError(
                        obj, $"{obj.GetType().Name}.{field.Name} is not assigned.");
                    return false;
                // Case 2: value is a destroyed Unity object.
                case Object unityObj when unityObj == null && !isFieldNullable:
                    LogReferenceError(
                        obj, $"{obj.GetType().Name}.{field.Name} is destroyed or not assigned.");
                    return false;
                // Case 3: value is a dictionary.
                case IDictionary dictionary:
                    return ValidateDictionaryField(obj, field, dictionary, areDictionaryValuesNullable);
                // Case 4: value is a collection (array, list, etc.).
                case ICollection collection:
                    return ValidateCollectionField(obj, field, collection, areElementsNullable);
            }

            return true;
        }

        /// <summary>
        /// Validates that all values in a dictionary are non-null (unless nullable is allowed).
        /// </summary>
        private static bool ValidateDictionaryField(object obj, FieldInfo field, IDictionary dictionary,
            bool areValuesNullable)
        {
            if (areValuesNullable)
                return true;

            var allValid = true;
            foreach (var key in dictionary.Keys)
            {
                // Only values are checked; keys are never null in standard dictionaries.
                if (dictionary[key] == null)
                {
                    LogReferenceError(obj,
                        $"{obj.GetType().Name}.{field.Name}[{key}] has a null value.");
                    allValid = false;
                }
            }

            return allValid;
        }

        /// <summary>
        /// Validates that all elements in a collection are non-null (unless nullable is allowed).
        /// </summary>
        private static bool ValidateCollectionField(object obj, FieldInfo field, ICollection collection,
            bool areElementsNullable)
        {
            if (areElementsNullable)
                return true;

            var allValid = true;
            var index = 0;
            foreach (var element in collection)
            {
                // Destroyed Unity objects need Unity's overloaded equality, which object equality
                // does not use.
                if (element == null || (element is Object unityElement && unityElement == null))
                {
                    LogReferenceError(obj,
                        $"{obj.GetType().Name}.{field.Name}[{index}] is null.");
                    allValid = false;
                }

                index++;
            }

            return allValid;
        }

#region Nullable Annotation Check

        /// <summary>
        /// Computes nullability metadata for a field by first checking its own nullable annotation,
        /// then falling back on the NullableContext attribute from its declaring type if needed.
        /// Returns a tuple with:
        /// - IsNullable: whether the field is annotated as nullable.
        /// - AreElementsNullable: whether the second annotation flag is nullable.
        /// - AreDictionaryValuesNullable: whether the flag after the key's flags is nullable.
        /// </summary>
        private static (bool IsNullable, bool AreElementsNullable, bool AreDictionaryValuesNullable)
            GetNullability(MemberInfo member)
        {
            // The field's own attribute takes priority; the type-level context applies only when
            // it is absent.
            CustomAttributeData? attr = FindNullableAttribute(member.GetCustomAttributesData());

            // If the member does not have a nullable annotation...
            if (attr == null)
            {
                // For fields, try to use the context from the declaring type.
                if (member is FieldInfo fieldInfo)
                {
                    var contextFlag = GetNullableContext(fieldInfo.DeclaringType);
                    return CheckFieldTypeNullability(fieldInfo.FieldType, contextFlag);
                }

                return (false, false, false);
            }

            var ctorArgs = attr.ConstructorArguments;
            // The compiler emits either a single byte or a byte array; any other shape is treated
            // as non-nullable.
            if (ctorArgs.Count != 1)
                return (false, false, false);

            var firstArg = ctorArgs[0];

            // If the first constructor argument is a byte, we’re in the “single flag” case.
            if (firstArg.ArgumentType == typeof(byte) && firstArg.Value is byte singleFlag)
            {
                // For a single flag, 2 means nullable.
                return (IsNullable: singleFlag == 2, AreElementsNullable: false, AreDictionaryValuesNullable: false);
            }

            // Otherwise, we assume the attribute was applied to a composite type, and its value is an array of bytes.
            if (firstArg.Value is not IReadOnlyList<CustomAttributeTypedArgument> flagsArray)
                return (false, false, false);

            // Conventionally, the array’s first element is the whole-type flag,
            // the second element governs a collection’s elements,
            // and the element after the key's flags governs a dictionary’s values.
            var typeNullable = flagsArray.Count > 0 && flagsArray[0].Value is byte b0 && b0 == (byte)2;
            // Array flags follow the type's generic arguments in order, so the meaning of indices
            // 1 and 2 depends on the field's type.
            var elementsNullable = flagsArray.Count > 1 && flagsArray[1].Value is byte b1 && b1 == (byte)2;
            var valueFlagIndex = member is FieldInfo { FieldType: { IsGenericType: true } fieldType }
                && fieldType.GetGenericArguments() is { Length: 2 } typeArgs
                ? 1 + CountNullableFlags(typeArgs[0])
                : 2;
            var dictionaryValuesNullable = flagsArray.Count > valueFlagIndex
                && flagsArray[valueFlagIndex].Value is byte b2 && b2 == (byte)2;

            return (typeNullable, elementsNullable, dictionaryValuesNullable);
        }

        /// <summary>
        /// Counts the nullable flag bytes the compiler emits for a type: one per reference type,
        /// none for a value type, plus those of its element or generic arguments.
        /// </summary>
        private static int CountNullableFlags(Type type)
        {
            var count = type.IsValueType ? 0 : 1;
            if (type.IsArray)
                return count + CountNullableFlags(type.GetElementType()!);
            if (type.IsGenericType)
            {
                foreach (var arg in type.GetGenericArguments())
                    count += CountNullableFlags(arg);
            }

            return count;
        }


        /// <summary>
        /// Retrieves (or caches) the NullableContext value (1 or 2) applied to a class.
        /// A value of 1 indicates that reference-type fields are non-nullable by default.
        /// </summary>
        /// <param name="declaringType">The type whose NullableContext attribute is queried.</param>
        /// <returns>1 or 2 if specified; otherwise null.</returns>
        private static byte? GetNullableContext(Type? declaringType)
        {
            if (declaringType == null)
                return null;

            // Types with no context attribute cache null, so the lookup is not repeated.
            return NullableContextCache.GetOrAdd(declaringType, t =>
            {
                foreach (var attr in t.GetCustomAttributesData())
                {
                    if (attr.AttributeType?.FullName != NullableContextAttributeFullName)
                        continue;

                    if (attr.ConstructorArguments.Count <= 0)
                        continue;
                    
                    var arg = attr.ConstructorArguments[0];
                    if (arg.Value is byte b)
                    {
                        return b;
                    }
                }

                return null;
            });
        }

        /// <summary>
        /// Determines whether a field’s type is nullable based on the provided context flag.
        /// Returns a tuple indicating:
        /// - IsNullable: if the field itself is nullable,
        /// - AreElementsNullable and AreDictionaryValuesNullable: always false here.
        /// </summary>
        /// <param name="fieldType">The type of the field.</param>
        /// <param name="contextFlag">1 (non-nullable by default) or 2 (nullable by default) if specified; otherwise null.</param>
        private static (bool IsNullable, bool AreElementsNullable, bool AreDictionaryValuesNullable)
            CheckFieldTypeNullability(Type fieldType, byte? contextFlag)
        {
            // Reference types default to nullable if no context flag is provided.
            if (!fieldType.IsValueType)
            {
                // Only when the context flag is 1 are reference types non-nullable.
                bool isNullable = contextFlag != 1;
                return (isNullable, false, false);
            }

            // For value types (e.g. Nullable<T>), nullability is determined by the type itself.
            if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(Nullable<>))
                return (true, false, false);

            return (false, false, false);
        }

        /// <summary>
        /// Finds the Nullable attribute from a list of custom attributes.
        /// </summary>
        /// <param name="attributes">List of CustomAttributeData.</param>
        /// <returns>The matching CustomAttributeData or null if not found.</returns>
        private static CustomAttributeData? FindNullableAttribute(
            IList<CustomAttributeData> attributes)
        {
            CustomAttributeData? found = null;
            for (int i = 0; i < attributes.Count; i++)
            {
                var attr = attributes[i];
                var fullName = attr.AttributeType?.FullName;
                // Ordinal comparison matches the exact compiler-emitted type name.
                if (fullName != null && string.Equals(fullName, NullableAttributeFullName, StringComparison.Ordinal))
                {
                    found = attr;
                    break;
                }
            }

            return found;
        }

#endregion

        /// <summary>
        /// Logs an error message prefixed with the ReferenceVerification colorization.
        /// </summary>
        private static void LogReferenceError(object obj, string message)
        {
            // Passing the object as context lets a click on the log entry select it in the editor;
            // non-Unity objects pass null.
            Debug.LogError(
                ZString.Format<string>("[<color=yellow>ReferenceVerification</color>] {0}", message),
                obj as Object);
        }
    }
}
