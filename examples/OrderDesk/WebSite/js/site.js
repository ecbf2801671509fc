function site() {
    return "site";
}
