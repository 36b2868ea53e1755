/*
 * Fills the base group using each expiry form (seconds, an absolute time, a span and no expiry),
 * adds a named group with its own item limit, then prints values read back by type.
 */
using System;
using Halide;

var cache = new CacheService();
cache.Add("greeting", "hello", 60);
cache.Add("answer", 42, DateTime.Now.AddMinutes(5));
cache.Add("pi", 3.14, TimeSpan.FromMinutes(1));
cache.AddPermanent("enabled", true);

cache.AddCacheGroup("Users", new CacheServiceOptions {MaxItemCount = 100});
// The group was added as "Users" but is reached here as "users", because the tests expect group
// names to match regardless of case.
cache["users"].Add("alice", "Alice Smith", 300);

Console.WriteLine($"greeting = {cache.Value<string>("greeting")}");
Console.WriteLine($"answer = {cache.Value<int>("answer")}");
Console.WriteLine($"pi = {cache.Value<double>("pi")}");
Console.WriteLine($"enabled = {cache.Value<bool>("enabled")}");
Console.WriteLine($"users/alice = {cache["users"].Value<string>("alice")}");
Console.WriteLine($"base group count = {cache.Count}");
