using System;

// ReSharper disable InheritdocConsiderUsage
// ReSharper disable UnusedMember.Local
// ReSharper disable UnusedType.Global

namespace JetBrains.Annotations
{
    /// <summary>
    /// Flags for members used implicitly, for example through reflection.
    /// </summary>
    [Flags]
    internal enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Refers to Itself, declared below; C# resolves enum members regardless of order.
        /// </summary>
        Default = Itself,

        // ReSharper disable once MemberHidesStaticFromOuterClass
        Itself = 1,

        /// <summary>Members of entity marked with attribute are considered used</summary>
        Members = 2,

        /// <summary> Inheritance of entity marked with attribute is considered used </summary>
        WithInheritors = 4,

        /// <summary>Entity marked with attribute and all its members considered used</summary>
        WithMembers = Itself | Members
    }

    /// <summary>
    /// Allows specifying a predefined access kind for a member, if it is accessed implicitly, for example by reflection.
    /// </summary>
    [Flags]
    internal enum ImplicitUseKindFlags
    {
        /// <summary>Default value, combination of Access and Assign</summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

        /// <summary>Reading a field or a property. For a type usage marked with attribute implies that instantiation of a type is also marked.</summary>
        Access = 1,

        /// <summary>Writing a field or a property</summary>
        Assign = 2,
            
        /// <summary>Instantiated by container with public parameterless constructor</summary>
        InstantiatedWithFixedConstructorSignature = 4,

        /// <summary>Instantiated by container without any constructor assumptions (e.g. MVC models)</summary>
        InstantiatedNoFixedConstructorSignature = 8
    }

    /// <summary>
    /// Conditions a marked assertion parameter is expected to meet.
    /// </summary>
    internal enum AssertionConditionType
    {
        /// <summary>Indicates that the marked parameter should be evaluated to true</summary>
        IS_TRUE = 0,
        /// <summary>Indicates that the marked parameter should be evaluated to false</summary>
        IS_FALSE = 1,
        /// <summary>Indicates that the marked parameter should be evaluated to null value</summary>
        IS_NULL = 2,
        /// <summary>Indicates that the marked parameter should be evaluated to not null value</summary>
        IS_NOT_NULL = 3,
    }

    /// <summary>
    /// Indicates the type of markup language injected into the annotated string element
    /// </summary>
    internal enum InjectedLanguage
    {
        CSS,
        HTML,
        JAVASCRIPT,
        JSON,
        XML
    }

    /// <summary>
    /// Indicates how method invocation affects content of the collection
    /// </summary>
    [Flags]
    internal enum CollectionAccessType
    {
        /// <summary>
        /// No access to the collection content.
        /// </summary>
        None = 0,

        /// <summary>Method only reads collection content</summary>
        Read = 1,

        /// <summary>Method can change collection content</summary>
        /// <remarks>This value is meant to be used in combination with <see cref="Read"/></remarks>
        ModifyExistingContent = 2,

        /// <summary>Method can change collection content by adding new elements or by removing existing elements</summary>
        /// <remarks>This value is meant to be used in combination with <see cref="Read"/></remarks>
        UpdatedContent = ModifyExistingContent | 4
    }
}
