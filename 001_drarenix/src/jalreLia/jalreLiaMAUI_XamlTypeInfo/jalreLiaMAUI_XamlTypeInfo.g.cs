namespace jalreLia.jalreLiaMAUI_XamlTypeInfo
{
    delegate void StaticInitializer ();
    delegate void Setter (
        object instance, 
        object value);
    delegate object Getter (
        object instance);
    delegate object Activator ();
    delegate object CreateFromStringMethod (
        string args);
    delegate object BoxInstanceMethod (
        object instance);
    delegate void AddToCollection (
        object instance, 
        object item);
    delegate void AddToDictionary (
        object instance, 
        object key, 
        object item);
}
