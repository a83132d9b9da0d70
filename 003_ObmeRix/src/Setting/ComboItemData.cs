namespace ObmeRix.Setting
{
    public class ComboItemData
    {
        public string function_type;
        public string function;
    }
}
