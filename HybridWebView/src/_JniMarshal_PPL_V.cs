/// <summary>
/// JNI callback shape: environment, target object, one reference argument, no return.
/// </summary>
internal delegate void _JniMarshal_PPL_V (nint jnienv, nint klass, nint p0);
