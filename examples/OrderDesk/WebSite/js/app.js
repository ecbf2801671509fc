var app = { loading: "^Loading^Loading...^Loading^", save: "^SaveOrder^Save the order^SaveOrder^" };
