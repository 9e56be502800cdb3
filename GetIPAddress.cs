/// <summary>
/// An empty public class that declares no fields, methods or other members.
/// </summary>
public class GetIPAddress
{
}
