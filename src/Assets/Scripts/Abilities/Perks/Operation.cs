public enum Operation
{
    Addition,
    Multiplication
}
