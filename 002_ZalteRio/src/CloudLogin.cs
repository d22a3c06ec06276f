namespace ZalteRio
{
    /// <summary>A sign-in the cloud accepted: who it is, the role and rights the cloud gives
    /// them, the open shift they belong to (empty when none), and the session token.</summary>
    public sealed class CloudLogin
    {
        public string UserId = "";
        public string Name = "";
        /// <summary>The cloud role: owner, manager or cashier.</summary>
        public string Role = "";
        /// <summary>Rights as the till keeps them: comma-separated keys.</summary>
        public string Perms = "";
        public string Shift = "";
        public string Session = "";

        /// <summary>Reads {"session","shift","user":{"id","name","role","perms"}}; perms may be a
        /// list or a comma-separated text.</summary>
        public static CloudLogin Parse(object answer)
        {
            CloudLogin l = new CloudLogin();
            l.Session = JsonText.Str(answer, "session");
            l.Shift = JsonText.Str(answer, "shift");
            object u = JsonText.Get(answer, "user") ?? answer;
            l.UserId = JsonText.Str(u, "id");
            l.Name = JsonText.Str(u, "name");
            l.Role = JsonText.Str(u, "role");
            object perms = JsonText.Get(u, "perms");
            if (perms is System.Collections.Generic.List<object>)
            {
                System.Collections.Generic.List<string> keys = new System.Collections.Generic.List<string>();
                foreach (object o in (System.Collections.Generic.List<object>)perms)
                {
                    string k = System.Convert.ToString(o, Fmt.Inv);
                    if (!string.IsNullOrEmpty(k)) keys.Add(k);
                }
                l.Perms = string.Join(",", keys.ToArray());
            }
            else l.Perms = JsonText.Str(u, "perms");
            return l;
        }
    }
}
